using DorneBex.Core.Units;

namespace DorneBex.Gis.Nmea;


public static class NmeaTalkerExtensions
{
    /// <summary>
    /// Full name for BeiDOu constellation
    /// </summary>
    public const string BeiDouFullTalkerName = "BeiDou";

    /// <summary>
    /// Full name for Galileo constellation
    /// </summary>
    public const string GalileoFullTalkerName = "Galileo";

    /// <summary>
    /// Full name for Glonass constellation
    /// </summary>
    public const string GlonassFullTalkerName = "GLONASS";

    /// <summary>
    /// Full name for Multi-constellation
    /// </summary>
    public const string MultiGnssFullTalkerName = "Multi-GNSS";
    
    /// <summary>
    /// Provides full constellation based on TalkerId
    /// </summary>
    /// <param name="nmeaTalker"></param>
    /// <returns></returns>
    public static string ToFullTalkerName(this NmeaTalker nmeaTalker)
    {
        // GPS returns a localised resource string while the other names are fixed constants, so
        // only the GPS name changes with the culture.
        return nmeaTalker switch
        {
            NmeaTalker.Gp => Properties.Resources.GpsOnlyMode,
            NmeaTalker.Gn => MultiGnssFullTalkerName,
            NmeaTalker.Gl => GlonassFullTalkerName,
            NmeaTalker.Ga => GalileoFullTalkerName,
            NmeaTalker.Gb => BeiDouFullTalkerName,
            _ => null
        };
    }
}
