/*
 * Builds labeled text for distances and areas from a unit preference and a unit system. The
 * Get...DisplayValue methods switch on the preference and format one unit each. A Dynamic
 * preference sends the value to a Dynamic method, which picks a concrete unit by magnitude and
 * calls back with it, so the recursion ends after one step. Values are rounded with
 * RoundToDecimalPlaces and printed with the 0.0##### pattern, which shows at least one and at most
 * six decimals.
 */
using System;
using DorneBex.Core.Units;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Units;

public static class UnitDisplayExtensions
{
    /// <summary>
    /// Imperial switches to miles above 5000 ft and metric to kilometers above 1000 m; exactly 5000
    /// ft or 1000 m stays in feet or meters. For example, 1200 m in metric prints as 1.2 km after
    /// the prefix.
    /// </summary>
    public static string GetDynamicDistanceDisplayValue(this GeoDistance geoDistance, UnitPreferenceDistance unitPreferenceDistance, UnitSystem unitSystem, string prefix)
    {
        switch (unitSystem)
        {
            case UnitSystem.Imperial:
                var feet = geoDistance.Feet;
                return feet > 5000
                    ? GetDistanceDisplayValue(geoDistance, UnitPreferenceDistance.Mile, unitSystem, prefix)
                    : GetDistanceDisplayValue(geoDistance, UnitPreferenceDistance.Feet, unitSystem, prefix);

            case UnitSystem.Metric:
                var meters = geoDistance.Meters;
                return meters > 1000
                    ? GetDistanceDisplayValue(geoDistance, UnitPreferenceDistance.Kilometer, unitSystem, prefix)
                    : GetDistanceDisplayValue(geoDistance, UnitPreferenceDistance.Meter, unitSystem, prefix);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }


    /// <summary>
    /// Joins two lines separated by Environment.NewLine: the area under the area preference, then
    /// the perimeter under the distance preference, each with a fixed area: or perimeter: label.
    /// </summary>
    public static string GetPolygonDisplayValue(this GeoDistance perimeter, Area area, UnitPreferenceArea unitPreferenceArea, UnitPreferenceDistance unitPreferenceDistance, UnitSystem unitSystem)
    {
        return GetAreaDisplayValue(area, unitPreferenceArea, unitSystem, "area: ") + Environment.NewLine +
               GetDistanceDisplayValue(perimeter, unitPreferenceDistance, unitSystem, "perimeter: ");
    }

    public static string GetAreaDisplayValue(this Area area, UnitPreferenceArea unitPreferenceArea, UnitSystem unitSystem, string prefix = "area: ")
    {
        switch (unitPreferenceArea)
        {
            case UnitPreferenceArea.Dynamic: return GetDynamicAreaDisplayValue(area, unitSystem, prefix);
            // Square feet and square meters below 2 keep two decimals, otherwise one; for example,
            // 1.234 ft² rounds to 1.23 and 12 ft² prints as 12.0 ft².
            case UnitPreferenceArea.SquareFeet: return $"{prefix}{area.SquareFeet.RoundToDecimalPlaces(area.SquareFeet < 2 ? 2 : 1):0.0#####} ft²";
            case UnitPreferenceArea.SquareYards: return $"{prefix}{area.SquareYards.RoundToDecimalPlaces(1):0.0#####} yd²";
            case UnitPreferenceArea.Acres: return $"{prefix}{area.Acres.RoundToDecimalPlaces(3):0.0#####} acres";
            case UnitPreferenceArea.SquareMiles: return $"{prefix}{area.SquareMiles.RoundToDecimalPlaces(3):0.0#####} mi²";
            case UnitPreferenceArea.SquareMeter: return $"{prefix}{area.SquareMeters.RoundToDecimalPlaces(area.SquareMeters < 2 ? 2 : 1):0.0#####} m²";
            case UnitPreferenceArea.Hectare: return $"{prefix}{area.Hectares.RoundToDecimalPlaces(3):0.0#####} ha";
            case UnitPreferenceArea.SquareKilometers: return $"{prefix}{area.SquareKilometers.RoundToDecimalPlaces(2):0.0#####} km²";
            // ImperialOptions, MetricOptions and unknown values throw NotSupportedException rather
            // than producing text.
            case UnitPreferenceArea.ImperialOptions: throw new NotSupportedException();
            case UnitPreferenceArea.MetricOptions: throw new NotSupportedException();
            default: throw new NotSupportedException();
        }
    }

    public static string GetDynamicAreaDisplayValue(this Area area, UnitSystem unitSystem, string prefix)
    {
        switch (unitSystem)
        {
            case UnitSystem.Imperial:
                var miles = area.SquareMiles;
                // Imperial tests square miles first, then acres, then falls to square feet. 3
                // acres is about 0.005 mi², so it prints in acres.
                if (miles > .5)
                {
                    return GetAreaDisplayValue(area, UnitPreferenceArea.SquareMiles, unitSystem, prefix);
                }
                else if (area.Acres > 1)
                {
                    return GetAreaDisplayValue(area, UnitPreferenceArea.Acres, unitSystem, prefix);
                }
                return GetAreaDisplayValue(area, UnitPreferenceArea.SquareFeet, unitSystem, prefix);
            case UnitSystem.Metric:
                // Metric uses km² above 1 km², hectares above 1 ha and square meters otherwise.
                // 50,000 m² is 0.05 km² and 5 ha, so it prints as 5.0 ha.
                if (area.SquareKilometers > 1)
                {
                    return GetAreaDisplayValue(area, UnitPreferenceArea.SquareKilometers, unitSystem, prefix);
                }
                else
                {
                    var ha = area.Hectares;
                    return ha > 1 ? GetAreaDisplayValue(area, UnitPreferenceArea.Hectare, unitSystem, prefix) : GetAreaDisplayValue(area, UnitPreferenceArea.SquareMeter, unitSystem, prefix);
                }
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public static string GetDistanceDisplayValue(this GeoDistance geoDistance, UnitPreferenceDistance unitPreferenceDistance, UnitSystem unitSystem, string prefix = "distance: ")
    {
        switch (unitPreferenceDistance)
        {
            case UnitPreferenceDistance.Dynamic: return GetDynamicDistanceDisplayValue(geoDistance, unitPreferenceDistance, unitSystem, prefix);
            // Feet and meters below 1, and miles below 0.01, get one extra decimal so short
            // distances keep a visible value; for example, 0.004 mi shows as 0.004 mi instead of
            // 0.0.
            case UnitPreferenceDistance.Feet: return $"{prefix}{geoDistance.Feet.RoundToDecimalPlaces(geoDistance.Feet < 1 ? 2 : 1):0.0#####} ft";
            case UnitPreferenceDistance.Yard: return $"{prefix}{geoDistance.Yards.RoundToDecimalPlaces(1):0.0#####} yd";
            case UnitPreferenceDistance.Mile: return $"{prefix}{geoDistance.Miles.RoundToDecimalPlaces(geoDistance.Miles < .01 ? 3 : 2):0.0#####} mi";
            case UnitPreferenceDistance.Meter: return $"{prefix}{geoDistance.Meters.RoundToDecimalPlaces(geoDistance.Meters < 1 ? 2 : 1):0.0#####} m";
            case UnitPreferenceDistance.Kilometer: return $"{prefix}{geoDistance.Kilometers.RoundToDecimalPlaces(2):0.0#####} km";
            // ImperialOptions, MetricOptions and unknown preference values throw
            // InvalidOperationException here, whereas the area method throws
            // NotSupportedException.
            case UnitPreferenceDistance.ImperialOptions: throw new InvalidOperationException();
            case UnitPreferenceDistance.MetricOptions: throw new InvalidOperationException();
            default: throw new InvalidOperationException();
        }
    }

    public static string ToString(this GeoDistance geoDistance)
    {
        if (geoDistance.Meters < 1000) return $"{geoDistance.Meters:N2} {Unit.Meter.ToShortString()}";
        return $"{geoDistance.Kilometers:N3} {Unit.Kilometer.ToShortString()}";
    }

    /// <summary>
    /// Zero, including negative zero, returns a plain 0. Other values round half away from zero, so
    /// 0.125 at two places gives 0.13 and -0.125 gives -0.13.
    /// </summary>
    public static double RoundToDecimalPlaces(this double value, int digits) => value == 0 ? 0 : Math.Round(value, digits, MidpointRounding.AwayFromZero);
}
