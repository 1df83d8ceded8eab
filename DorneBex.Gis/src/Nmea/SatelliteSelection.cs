/*
 * Selection mode; Manual is zero, the default value.
 */
namespace DorneBex.Gis.Nmea;

public enum SatelliteSelection {
    Manual = 0,
    Automatic
}
