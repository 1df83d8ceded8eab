using System.ComponentModel.DataAnnotations;


namespace ELBELIA.Devices.VCG;

/// <summary>
/// Values are the board id as reported; 0 means no board was identified.
/// </summary>
public enum DspBoardType
{
    Unknown = 0b0_0000_0000,

    /// <summary>
    /// Datasheet 23875 differential board.
    /// </summary>
    Board23875 = 0x01,

    /// <summary>
    /// Datasheet 26562 Single ended board.
    /// </summary>
    Board26562 = 0x02
}
