using DorneBex.Core.Units;

namespace DorneBex.Gis.Nmea;

public enum NmeaUnit
{
    Unknown,
    Meters,
    Feet
}

public static class NmeaUnitExtensions
{
    /// <summary>
    /// Converts a value in the unit specified to meters
    /// </summary>
    /// <param name="nmeaUnit"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static double ConvertToMeters(this NmeaUnit nmeaUnit, double value)
    {
        // NaN is returned at once and never converted.
        if (double.IsNaN(value))
            return double.NaN;

        if (nmeaUnit == NmeaUnit.Meters)
            return value;

        // Every unit other than meters, including Unknown, is treated as feet, for example 10 ft
        // gives 3.048 m.
        return UnitConverter.ConvertValue(value, Unit.Feet, Unit.Meter);
    }
}
