/*
 * NMEA precision choices; HighPrecision is zero, the default value.
 */
namespace DorneBex.Gis.Devices.Ublox;

public enum UbloxNmeaPrecision
{
    HighPrecision,
    Standard,
    Compatibility
}
