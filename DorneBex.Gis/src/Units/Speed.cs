/*
 * A speed value stored as meters per second, with km/h, ft/s, mph and knots converted through
 * UnitConverter on demand and only MetersPerSecond written to JSON. Operators work on the stored
 * value. ToString switches from an m/s format to a km/h format above 5 m/s, using resource format
 * strings. ToUnit maps a Unit to the matching property.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DorneBex.Core.Units;
using DorneBex.Gis.Properties;
using Newtonsoft.Json;

namespace DorneBex.Gis.Units;

public struct Speed
{
    public Speed(Speed src)
    {
        MetersPerSecond = src.MetersPerSecond;
    }

    /// <summary>
    /// Null becomes 0 m/s, so a missing reading yields a zero speed instead of an exception.
    /// </summary>
    public Speed(double? metersPerSecond)
    {
        MetersPerSecond = metersPerSecond ?? 0;
    }

    [JsonIgnore]
    public double KilometersPerHour
    {
        get => UnitConverter.ConvertValue(MetersPerSecond, Unit.MetersPerSecond, Unit.KilometersPerHour);
        set => MetersPerSecond = UnitConverter.ConvertValue(value, Unit.KilometersPerHour, Unit.MetersPerSecond);
    }

    public double MetersPerSecond { get; set; }

    [JsonIgnore]
    public double FeetPerSecond
    {
        get => UnitConverter.ConvertValue(MetersPerSecond, Unit.MetersPerSecond, Unit.FeetPerSecond);
        set => MetersPerSecond = UnitConverter.ConvertValue(value, Unit.FeetPerSecond, Unit.MetersPerSecond);
    }

    [JsonIgnore]
    public double MilesPerHour
    {
        get => UnitConverter.ConvertValue(MetersPerSecond, Unit.MetersPerSecond, Unit.MilesPerHour);
        set => MetersPerSecond = UnitConverter.ConvertValue(value, Unit.MilesPerHour, Unit.MetersPerSecond);
    }

    [JsonIgnore]
    public double Knots
    {
        get => UnitConverter.ConvertValue(MetersPerSecond, Unit.MetersPerSecond, Unit.Knots);
        set => MetersPerSecond = UnitConverter.ConvertValue(value, Unit.Knots, Unit.MetersPerSecond);
    }

    public static Speed operator +(Speed d1, Speed d2) => new(d1.MetersPerSecond + d2.MetersPerSecond);

    public static Speed operator -(Speed d1, Speed d2) => new(d1.MetersPerSecond - d2.MetersPerSecond);

    public static Speed operator *(Speed d1, Speed d2) => new(d1.MetersPerSecond * d2.MetersPerSecond);

    public static Speed operator /(Speed d1, Speed d2) => new(d1.MetersPerSecond / d2.MetersPerSecond);

    public static bool operator <(Speed d1, Speed d2) => d1.MetersPerSecond < d2.MetersPerSecond;

    public static bool operator >(Speed d1, Speed d2) => d1.MetersPerSecond > d2.MetersPerSecond;

    public static bool operator <=(Speed d1, Speed d2) => d1.MetersPerSecond <= d2.MetersPerSecond;

    public static bool operator >=(Speed d1, Speed d2) => d1.MetersPerSecond >= d2.MetersPerSecond;

    /// <summary>
    /// Uses exact double equality, so 0.1 + 0.2 m/s built with + is not equal to 0.3 m/s, and a NaN
    /// speed never equals itself.
    /// </summary>
    public static bool operator ==(Speed d1, Speed d2) => d1.MetersPerSecond == d2.MetersPerSecond;

    public static bool operator !=(Speed d1, Speed d2) => !(d1 == d2);

    public override int GetHashCode() => MetersPerSecond.GetHashCode();

    [ExcludeFromCodeCoverage]
    public override bool Equals(object? obj)
    {
        // Non-Speed objects fall to ValueType.Equals, which returns false for null or another
        // type.
        if (obj is Speed)
            return MetersPerSecond == ((Speed)obj).MetersPerSecond;
        return base.Equals(obj);
    }

    public override string ToString()
    {
        // At exactly 5 m/s the m/s format is kept; 6 m/s goes through KilometersPerHour, about
        // 21.6 km/h, before formatting.
        if (MetersPerSecond > 5) return string.Format(Resources.KphFormat, KilometersPerHour);
        return string.Format(Resources.MeterPerSecondFormat, MetersPerSecond);
    }

    public double ToUnit(Unit to)
    {
        // Checks the units in a fixed order with Equals; any unit other than these five throws
        // InvalidOperationException with a resource message.
        if (to.Equals(Unit.KilometersPerHour)) return KilometersPerHour;
        if (to.Equals(Unit.MilesPerHour)) return MilesPerHour;
        if (to.Equals(Unit.FeetPerSecond)) return FeetPerSecond;
        if (to.Equals(Unit.MetersPerSecond)) return MetersPerSecond;
        if (to.Equals(Unit.Knots)) return Knots;
        throw new InvalidOperationException(Resources.InvalidUnitForSpeed);
    }
}
