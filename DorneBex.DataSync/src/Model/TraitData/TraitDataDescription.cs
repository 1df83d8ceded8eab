using System.Globalization;

namespace DorneBex.DataSync.Model.TraitData;

/// <summary>Common helpers for rendering typed trait values.</summary>
public static class TraitDataDescription
{
    /// <summary>Describes a trait value, preferring the entity display text when present.</summary>
    /// <param name="displayText">The entity display text, if any.</param>
    /// <param name="valueType">The geospatial value type, if available.</param>
    /// <param name="values">The typed trait values.</param>
    /// <returns>A description suitable for dense UI display.</returns>
    public static string Describe(string? displayText, int? valueType, IEnumerable<object>? values)
    {
        // Display text wins whenever it has non-blank content, so a stored label is never replaced
        // by raw values.
        if (!string.IsNullOrWhiteSpace(displayText))
        {
            return displayText;
        }

        if (values is null)
        {
            return string.Empty;
        }

        // Null values and values that describe as blank are dropped, so the joined text has no
        // empty ", , " entries.
        var descriptions = values.Where(v => v is not null)
                            .Select(v => DescribeValue(v, valueType))
                            .Where(v => !string.IsNullOrWhiteSpace(v));

        return string.Join(", ", descriptions);
    }

    /// <summary>
    /// Up to six decimals with no trailing zeros, e.g. 45.5 shows as "45.5" and 45.1234567 shows as
    /// "45.123457".
    /// </summary>
    private const string CoordinateFormat = "0.######";

    private static string DescribeValue(object value, int? valueType) =>
        value is GeospatialValue geo
            ? DescribeGeometry(geo, valueType)
            : value.ToString() ?? string.Empty;

    private static string DescribeGeometry(GeospatialValue value, int? valueType)
    {
        // Only a non-negative value type is turned into a type name. Null or a negative value
        // gives no prefix.
        var typeName = valueType is >= 0
            ? ((TraitValueTypes.GeoSpatialValueTypes)valueType.Value).ToString()
            : null;

        // If one corner is missing it takes the other bound, so a point given only by Min or only
        // by Max still prints.
        var from = FormatCoordinate(value.MinY ?? value.MaxY, value.MinX ?? value.MaxX);
        var to = FormatCoordinate(value.MaxY ?? value.MinY, value.MaxX ?? value.MinX);

        if (from is null && to is null)
        {
            return typeName ?? string.Empty;
        }

        // A point, where both corners are equal, prints once, e.g. "Point (45.5, -122.1)". A box
        // prints as "(a, b) to (c, d)".
        var range = from == to || to is null ? from : $"{from} to {to}";
        return typeName is null ? range! : $"{typeName} {range}";
    }

    /// <summary>
    /// Latitude (Y) comes before longitude (X). Both use the current culture, so the decimal
    /// separator follows the user's locale.
    /// </summary>
    private static string? FormatCoordinate(double? latitude, double? longitude) =>
        latitude is null || longitude is null
            ? null
            : string.Format(CultureInfo.CurrentCulture, "({0}, {1})", latitude.Value.ToString(CoordinateFormat, CultureInfo.CurrentCulture), longitude.Value.ToString(CoordinateFormat, CultureInfo.CurrentCulture));
}
