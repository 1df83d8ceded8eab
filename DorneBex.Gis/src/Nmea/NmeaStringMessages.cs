/*
 * NMEA sentence identifier constants; most are three-letter strings, Jsi holds four letters, and
 * the text of JascD1 differs from its member name.
 */
namespace DorneBex.Gis.Nmea;

public static class NmeaStringMessages
{
    public const string Gbs = "GBS";
    public const string Gga = "GGA";
    public const string Gll = "GLL";
    public const string Gns = "GNS";
    public const string Gsa = "GSA";
    public const string Gst = "GST";
    public const string Gsv = "GSV";
    public const string JascD1 = "RD1";
    public const string Jsi = "PJSI";
    public const string Rmc = "RMC";
    public const string Rre = "RRE";
    public const string Vtg = "VTG";
    public const string Zda = "ZDA";
}
