
namespace DorneBex.Gis.Nmea;

/// <summary>
/// Base class for NMEA messages that carry a UTC time
/// </summary>
public abstract class NmeaTimeString : NmeaString
{
    /// <summary>
    /// Initializes the time string from a raw NMEA string
    /// </summary>
    /// <param name="rawNmeaString">RawNmeaString reference</param>
    protected NmeaTimeString(RawNmeaString rawNmeaString)
        : base(rawNmeaString)
    {
    }

    /// <summary>
    /// time in UTC
    /// </summary>
    public DateTime? UtcTime { get; protected set; }
}
