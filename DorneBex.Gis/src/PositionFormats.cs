using DorneBex.Gis.Properties;

namespace DorneBex.Gis;

/// <summary>
/// Contains constant formatting for display of latitude and longitude values.
/// </summary>
public static class PositionFormats
{
    /// <summary>
    /// Gets the format string for the decimal degrees format.
    /// </summary>
    public const string DecimalDegrees = "DD.DDDDDDDD";

    /// <summary>
    /// Gets the format string for the degrees minutes format.
    /// </summary>
    public const string DegreesMinutes = "DD MM.MMMMMMM";

    /// <summary>
    /// Gets the format string for the degrees minutes seconds format.
    /// </summary>
    public const string DegreesMinutesSeconds = "DD MM SS.SSSSSS";

    /// <summary>
    /// Converts the string representation of a <see cref="GeographicPositionFormat" /> to its equivalent value.
    /// </summary>
    /// <param name="format">A string that indicates the value to convert.</param>
    /// <returns>The <see cref="GeographicPositionFormat" /> value that the string represents.</returns>
    public static GeographicPositionFormat FromString(string format)
    {
        // The input is upper-cased before matching, and so are the display texts that are
        // checked first, so those compare case-insensitively.
        format = format.ToUpper();
        if (format == Resources.DecimalDegreesDisplayText.ToUpper())
        {
            return GeographicPositionFormat.DecimalDegrees;
        }

        if (format == Resources.DegreesMinutesDisplayText.ToUpper())
        {
            return GeographicPositionFormat.DegreesMinutes;
        }

        // The order of the checks matters: "DD MM SS.SSSSSS" also contains "M", so the seconds
        // check must come before the minutes check. Any other string with an S maps to
        // degrees-minutes-seconds.
        if (format.Contains("S") || format == Resources.DegreesMinutesSecondsDisplayText)
        {
            return GeographicPositionFormat.DegreesMinutesSeconds;
        }

        if (format.Contains("M") || format == Resources.DegreesMinutesDisplayText)
        {
            return GeographicPositionFormat.DegreesMinutes;
        }

        // Unrecognized strings, including the empty string, fall back to decimal degrees. A null
        // argument throws at the ToUpper call.
        return GeographicPositionFormat.DecimalDegrees;
    }

    /// <summary>
    /// Converts the <see cref="GeographicPositionFormat" /> value to its formatted string equivalent.
    /// </summary>
    /// <param name="value">The <see cref="GeographicPositionFormat" /> value to convert.</param>
    /// <returns>A string that represents the value of the enumeration.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="value" /> is not a known format.</exception>
    public static string ToPositionFormatString(this GeographicPositionFormat value)
    {
        return value switch
        {
            GeographicPositionFormat.DecimalDegrees => DecimalDegrees,
            GeographicPositionFormat.DegreesMinutes => DegreesMinutes,
            GeographicPositionFormat.DegreesMinutesSeconds => DegreesMinutesSeconds,
            _ => throw new ArgumentOutOfRangeException(nameof(value)),
        };
    }

    /// <summary>
    /// Converts the <see cref="GeographicPositionFormat" /> value to the user-friendly string equivalent.
    /// </summary>
    /// <param name="value">The <see cref="GeographicPositionFormat" /> value to convert.</param>
    /// <returns>A string that represents the user-friendly name of the value specified.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="value" /> is not a known format.</exception>
    public static string ToDisplayName(this GeographicPositionFormat value)
    {
        return value switch
        {
            GeographicPositionFormat.DecimalDegrees => Resources.DecimalDegreesDisplayText,
            GeographicPositionFormat.DegreesMinutes => Resources.DegreesMinutesDisplayText,
            GeographicPositionFormat.DegreesMinutesSeconds => Resources.DegreesMinutesSecondsDisplayText,
            _ => throw new ArgumentOutOfRangeException(nameof(value)),
        };
    }

    /// <summary>
    /// Converts the <see cref="CoordinateSystemType" /> value to the user-friendly string equivalent.
    /// </summary>
    /// <param name="system">The <see cref="CoordinateSystemType" /> value to convert.</param>
    /// <returns>A string that represents the user-friendly name of the value specified.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when the <paramref name="system" /> parameter is outside of the
    /// range of valid enumeration values.
    /// </exception>
    public static string ToDisplayName(this CoordinateSystemType system)
    {
        return system switch
        {
            CoordinateSystemType.Auto => Resources.CoordSystem_Auto,
            CoordinateSystemType.Utm => Resources.CoordSystem_Utm,
            CoordinateSystemType.Other => Resources.CoordSystem_Other,
            _ => throw new ArgumentOutOfRangeException(nameof(system), system, null),
        };
    }
}
