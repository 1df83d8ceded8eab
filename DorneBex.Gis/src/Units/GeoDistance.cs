/*
 * A distance value kept as meters, with kilometers, feet, yards, miles and nautical miles computed
 * through UnitConverter on each read and write. Arithmetic and comparison operators act on the
 * meter values, and PointDistance builds a distance from two points via GeoMath. Two ToString
 * forms choose a unit by magnitude: one is fixed to meters or kilometers, the other is driven by
 * UnitSystem. Only Meters is serialized to JSON.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DorneBex.Core;
using DorneBex.Core.Units;
using DorneBex.Gis.Geometry;
using Newtonsoft.Json;

namespace DorneBex.Gis.Units;

public struct GeoDistance(double meters) : IEquatable<GeoDistance>, IComparable<GeoDistance>
{
    public GeoDistance(GeoDistance src) : this(src.Meters)
    {
    }

    public double Meters { get; set; } = meters;

    [JsonIgnore]
    public double Kilometers
    {
        get => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.Kilometer);
        set => Meters = UnitConverter.ConvertValue(value, Unit.Kilometer, Unit.Meter);
    }

    [JsonIgnore]
    public double Feet
    {
        get => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.Feet);
        set => Meters = UnitConverter.ConvertValue(value, Unit.Feet, Unit.Meter);
    }

    [JsonIgnore]
    public double Yards
    {
        get => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.Yard);
        set => Meters = UnitConverter.ConvertValue(value, Unit.Yard, Unit.Meter);
    }

    [JsonIgnore]
    public double Miles
    {
        get => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.Mile);
        set => Meters = UnitConverter.ConvertValue(value, Unit.Mile, Unit.Meter);
    }

    [JsonIgnore]
    public double NauticalMiles
    {
        get => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.NauticalMile);
        set => Meters = UnitConverter.ConvertValue(value, Unit.NauticalMile, Unit.Meter);
    }

    public static GeoDistance operator +(GeoDistance d1, GeoDistance d2) => new(d1.Meters + d2.Meters);

    public static GeoDistance operator -(GeoDistance d1, GeoDistance d2) => new(d1.Meters - d2.Meters);

    public static GeoDistance operator *(GeoDistance d1, GeoDistance d2) => new(d1.Meters * d2.Meters);

    public static GeoDistance operator /(GeoDistance d1, GeoDistance d2) => new(d1.Meters / d2.Meters);

    public static bool operator <(GeoDistance d1, GeoDistance d2) => d1.Meters < d2.Meters;

    public static bool operator >(GeoDistance d1, GeoDistance d2) => d1.Meters > d2.Meters;

    public static bool operator <=(GeoDistance d1, GeoDistance d2) => d1.Meters <= d2.Meters;

    public static bool operator >=(GeoDistance d1, GeoDistance d2) => d1.Meters >= d2.Meters;

    /// <summary>
    /// Equal only when the meter values differ by less than double.Epsilon, the smallest positive
    /// double, so almost every pair of distinct values compares unequal.
    /// </summary>
    public static bool operator ==(GeoDistance d1, GeoDistance d2) => Math.Abs(d1.Meters - d2.Meters) < double.Epsilon;

    public static bool operator !=(GeoDistance d1, GeoDistance d2) => Math.Abs(d1.Meters - d2.Meters) > double.Epsilon;

    public static GeoDistance PointDistance(Point2D p1, Point2D p2) => GeoMath.GetDistance(p1, p2);

    public override int GetHashCode() => Meters.GetHashCode();

    /// <summary>
    /// Orders by meters using double.CompareTo, which places NaN before every other value.
    /// </summary>
    public int CompareTo(GeoDistance other) => Meters.CompareTo(other.Meters);

    [ExcludeFromCodeCoverage]
    public override bool Equals(object? obj)
    {
        // A boxed GeoDistance is compared with the same epsilon test as ==. Anything else falls to
        // ValueType.Equals, which gives false for null or another type.
        if (obj is GeoDistance)
            return Math.Abs(Meters - ((GeoDistance)obj).Meters) < double.Epsilon;
        return base.Equals(obj);
    }

    public bool Equals(GeoDistance other) => Meters.Equals(other.Meters);

    public override string ToString()
    {
        // Negative distances also land here because they are below 1000. N2 and N3 use the current
        // culture's separators, so 1500 m prints as 1.500 km in English.
        if (Meters < 1000) return $"{Meters:N2} {Unit.Meter.ToShortString()}";
        return $"{Kilometers:N3} {Unit.Kilometer.ToShortString()}";
    }

    public string ToString(UnitSystem units)
    {
        switch (units)
        {
            case UnitSystem.Imperial:
                // Below one foot the value is shown in inches. 0.05 ft is under 0.1 and prints as
                // 0.6 in with one decimal, while 0.5 ft prints as 6 in with none.
                if (Math.Abs(Feet) < 1)
                {
                    if (Feet < .1) return $"{Feet * 12:N1} {Unit.Inches.ToShortString()}";
                    return $"{Feet * 12:N0} {Unit.Inches.ToShortString()}";
                }

                // This is written as a negated less-than, so a NaN distance also takes the miles
                // branch; 2500 ft and above print in miles.
                if (!(Math.Abs(Feet) < 2500)) return $"{Miles:N2} {Unit.Mile.ToShortString()}";
                return $"{Feet:N1} {Unit.Feet.ToShortString()}";

            case UnitSystem.Metric:
                // Metric uses centimeters below 1 m, meters below 1000 m and kilometers with one
                // decimal from there; for example, 0.25 m prints as 25.00 cm.
                if (Math.Abs(Meters) < 1) return $"{Meters * 100:N2} {Unit.Centimeters.ToShortString()}";

                if (Math.Abs(Meters) < 1000) return $"{Meters:N2} {Unit.Meter.ToShortString()}";
                return $"{Kilometers:N1} {Unit.Kilometer.ToShortString()}";

            default:
                throw new ArgumentOutOfRangeException(nameof(units), units, null);
        }
    }
}
