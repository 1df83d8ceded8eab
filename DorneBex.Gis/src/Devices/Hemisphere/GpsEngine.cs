/*
 * Identifies the receiver's GPS engine; Unknown is zero, the default value.
 */
namespace DorneBex.Gis.Devices.Hemisphere;

public enum GpsEngine
{
    Unknown = 0,
    DF4r,
    DF5r
}
