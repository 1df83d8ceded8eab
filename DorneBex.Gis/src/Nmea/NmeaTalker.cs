/*
 * Talker prefixes; Gp is zero, the others follow implicitly in order.
 */
namespace DorneBex.Gis.Nmea;

public enum NmeaTalker {
    Gp = 0,
    Gn,
    Gl,
    Ga,
    Gb
}
