namespace DorneBex.Gis.Nmea;

/// <summary>
/// Event arguments for <see cref="NmeaParser.NmeaGgaString"/> event.
/// </summary>
public class NmeaGgaStringEventArgs : EventArgs
{
    /// <summary>
    /// The GGA string and its local receive time are stored exactly as passed.
    /// </summary>
    public NmeaGgaStringEventArgs(NmeaStringGga ggaString, DateTime? localReceiveTime)
    {
        GgaString = ggaString;
        LocalReceiveTime = localReceiveTime;
    }

    /// <summary>
    /// Gets GGA string.
    /// </summary>
    public NmeaStringGga GgaString { get; }

    /// <summary>
    /// Local time in UTC at time of receiving GGA string.
    /// </summary>
    public DateTime? LocalReceiveTime { get; }
}
