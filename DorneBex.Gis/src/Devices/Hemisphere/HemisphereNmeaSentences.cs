/*
 * Hemisphere NMEA sentence types, numbered implicitly from D1 at zero.
 */
namespace DorneBex.Gis.Devices.Hemisphere;

public enum HemisphereNmeaSentences
{
    D1,
    Dtm,
    Gbs,
    Gga,
    Gll,
    Gns,
    Grs,
    Gsa,
    Gst,
    Gsv,
    Rmc,
    Rre,
    Vtg,
    Zda
}
