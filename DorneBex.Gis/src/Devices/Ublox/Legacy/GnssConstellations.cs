/*
 * Constellation names, numbered implicitly from Gps at zero.
 */
namespace DorneBex.Gis.Devices.Ublox.Legacy;

public enum GnssConstellations
{
    Gps,
    Sbas,
    Galileo,
    BeiDou,
    Imes,
    Qzss,
    Glonass
}
