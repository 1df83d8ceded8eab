/*
 * Units for NMEA values; Feet is zero, so an unset value reads as Feet.
 */
namespace DorneBex.Gis.Nmea;

public enum NmeaUnit
{
    Feet = 0,
    Meters,
    Unknown
}
