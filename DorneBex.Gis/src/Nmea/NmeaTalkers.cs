namespace DorneBex.Gis.Nmea;

/// <summary>
/// Read only collection of NMEA talker Ids
/// </summary>
public static class NmeaTalkers
{
    /// <summary>Galileo</summary>
    public const string Ga = "GA";

    /// <summary>BeiDou</summary>
    public const string Gb = "GB";

    /// <summary>Glonass</summary>
    public const string Gl = "GL";

    /// <summary>Multi GNSS</summary>
    public const string Gn = "GN";

    /// <summary>GPS</summary>
    public const string Gp = "GP";

    /// <summary>
    ///     Converts an NmeaTalker enumeration to the string representation of the NMEA talker
    /// </summary>
    /// <param name="talker"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static string AsString(this NmeaTalker talker)
    {
        return talker switch
        {
            NmeaTalker.Gp => Gp,
            NmeaTalker.Gn => Gn,
            NmeaTalker.Gl => Gl,
            NmeaTalker.Ga => Ga,
            NmeaTalker.Gb => Gb,
            _ => throw new ArgumentOutOfRangeException(nameof(talker), talker, null)
        };
    }

    /// <summary>
    ///     Converts a string representation of an NmeaTalker to a NmeaTalker enum.
    /// </summary>
    /// <param name="talkerId"></param>
    /// <returns></returns>
    public static NmeaTalker FromString(string talkerId)
    {
        // Null and blank input throws here, before the lookup runs.
        if(string.IsNullOrWhiteSpace(talkerId))
            throw new ArgumentOutOfRangeException(nameof(talkerId));

        // Matching ignores case, so "gp" maps to Gp, and talkers not listed, such as GPS on its
        // own, throw.
        return talkerId.ToUpperInvariant() switch
        {
            Gp => NmeaTalker.Gp,
            Gn => NmeaTalker.Gn,
            Gl => NmeaTalker.Gl,
            Ga => NmeaTalker.Ga,
            Gb => NmeaTalker.Gb,
            _ => throw new ArgumentOutOfRangeException(nameof(talkerId))
        };
    }
}
