namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// A list of all Bin{N} that HemisphereBinaryDeviceDocker can handle.
/// </summary>
/// <seealso cref="Binary1Message"/>
public enum HemisphereBinaryMessages
{
    /// <summary>
    /// Indicate to subscribe to all message types that the docker handles <b>internally</b>.
    /// </summary>
    Handler = 0,
    /// <summary>
    /// Each value equals the N of its Bin{N} message, so a message ID can be cast straight to this
    /// enum.
    /// </summary>
    Bin1 = 1,
    Bin35 = 35,
    Bin36 = 36,
    Bin65 = 65,
    Bin66 = 66,
    Bin76 = 76,
    Bin93 = 93,
    Bin94 = 94,
    Bin95 = 95,
    Bin96 = 96
}
