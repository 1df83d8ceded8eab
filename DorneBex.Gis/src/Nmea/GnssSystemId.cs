/*
 * GNSS system IDs starting at 1; INRSS and NAVIC share value 6.
 */
namespace DorneBex.Gis.Nmea;

public enum GnssSystemId
{
    GPS = 1,
    GLONASS = 2,
    GALILEO = 3,
    BEIDOU = 4,
    QZSS = 5,
    INRSS = 6,
    NAVIC = 6
}
