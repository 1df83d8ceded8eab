namespace ELBELIA.Devices.VCG;

/// <summary>
/// Defines some of the valid Product Types
/// </summary>
public enum FirmwareProductType
{
    /// <summary>
    /// Product codes carried with firmware images; 0 marks the bootloader.
    /// </summary>
    Bootloader = 0x00,

    /// <summary>
    /// Some kind of grain gage series.
    /// </summary>
    /// <remarks>
    /// These values have to match what the firmware
    /// programmer is using in the VCG_preferred.xml
    /// from where they export the downloader configuration definition.
    /// </remarks>
    GrainGage = 0x01,

    /// <summary>
    /// Listed values only; other codes may still appear in firmware.
    /// </summary>
    CANConverter = 0x02,
    TestFixture = 0x03,
}
