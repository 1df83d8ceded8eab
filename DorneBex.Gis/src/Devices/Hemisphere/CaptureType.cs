namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Indicates which type of messages to capture
/// </summary>
public enum CaptureType
{
    /// <summary>
    /// Binary is the default value, since it is the first member and equals zero.
    /// </summary>
    Binary,
    Nmea
}
