namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// Determines the NMEA talker id mode.
/// </summary>
/// <remarks>
/// Section 37.7.3.6.
/// </remarks>
public enum NmeaTalkerIds
{
    /// <summary>
    /// Auto is zero and the default.
    /// </summary>
    Auto,
    Gp,
    Gl,
    Gn,
    Ga,
    Gb
}
