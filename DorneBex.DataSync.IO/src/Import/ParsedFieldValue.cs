/*
 * Parses raw text into typed values while keeping the original text next to each result, and turns
 * typed values back into string pairs. Each TryParse method returns false and sets parsed to null
 * when the text does not parse. The extension methods format the value with the current culture
 * but copy SimpleTextValue through, so the source text survives every conversion.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace DorneBex.DataSync.IO.Import;

public static class ParsedFieldValue
{
    /// <summary>
    /// Matches y, yes, t or true in any case with surrounding whitespace, so " Yes " parses as
    /// true.
    /// </summary>
    private static readonly Regex TrueRegex = new Regex(@"^\s*(y(es)?|t(rue)?)\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches n, no, f or false the same way, so "F" parses as false.
    /// </summary>
    private static readonly Regex FalseRegex = new Regex(@"^\s*(n(o)?|f(alse)?)\s*$", RegexOptions.IgnoreCase);

    public static bool TryParseBool(string value, out ParsedFieldValue<bool>? parsed)
    {
        // The true pattern is tried first; a null value throws from IsMatch rather than returning
        // false.
        if (TrueRegex.IsMatch(value)) {
            parsed = new ParsedFieldValue<bool>(true, value);
            return true;
        }

        if (FalseRegex.IsMatch(value)) {
            parsed = new ParsedFieldValue<bool>(false, value);
            return true;
        }

        if (bool.TryParse(value, out var boolValue))
        {
            parsed = new ParsedFieldValue<bool>(boolValue, value);
            return true;
        }

        parsed = null!;
        return false;
    }

    public static bool TryParseDateTime(string value, out ParsedFieldValue<DateTime>? parsed)
    {
        // Parsing uses the current culture, so the same day and month text can yield different
        // dates on machines with different regional settings.
        if (DateTime.TryParse(value, out var boolValue))
        {
            parsed = new ParsedFieldValue<DateTime>(boolValue, value);
            return true;
        }

        parsed = null!;
        return false;
    }

    public static bool TryParseDecimal(string value, out ParsedFieldValue<double>? parsed)
    {
        // Uses the current culture with thousands separators allowed, so "1,5" reads as 15 under
        // en-US but as 1.5 in a culture that uses a decimal comma.
        if (double.TryParse(value, out var boolValue))
        {
            parsed = new ParsedFieldValue<double>(boolValue, value);
            return true;
        }

        parsed = null!;
        return false;
    }

    public static bool TryParseNumber(string value, out ParsedFieldValue<long>? parsed)
    {
        // Accepts whole numbers only, so "3.0" fails, and values beyond the long range fail rather
        // than wrap.
        if (long.TryParse(value, out var boolValue))
        {
            parsed = new ParsedFieldValue<long>(boolValue, value);
            return true;
        }

        parsed = null!;
        return false;
    }
}

/// <summary>
/// Value holds the parsed result and SimpleTextValue the text it came from; as a record it compares
/// by both values.
/// </summary>
public record ParsedFieldValue<T>(T Value, string SimpleTextValue);


public static class ParsedFieldValueExtensions
{
    public static ParsedFieldValue<string?>? ToStringValue(this ParsedFieldValue<double>? value)
    {
        if (value != null)
        {
            // Formatting follows the current culture, so 1.5 becomes "1,5" in a decimal-comma
            // culture, while SimpleTextValue keeps the original text.
            return new(value.Value.ToString(System.Globalization.CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        return default;
    }

    public static ParsedFieldValue<string?>? ToStringValue(this ParsedFieldValue<long>? value)
    {
        if (value != null)
        {
            return new(value.Value.ToString(System.Globalization.CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        return default;
    }

    public static ParsedFieldValue<string?>? ToStringValue(this ParsedFieldValue<DateTime>? value)
    {
        if (value != null)
        {
            return new(value.Value.ToString(System.Globalization.CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        return default;
    }

    public static ParsedFieldValue<string?>? ToStringValue(this ParsedFieldValue<bool>? value)
    {
        if (value != null)
        {
            return new(value.Value.ToString(System.Globalization.CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        return default;
    }

    public static ParsedFieldValue<string?>? ToStringValue(this ImportableGeometry? value)
    {
        if (value == null)
            return default;

        // A partial geometry uses its raw value and any other geometry uses its GeoJson, with the
        // same text used for both the value and the text form.
        return new ParsedFieldValue<string?>(
            value switch
            {
                ImportablePartialGeometry importablePartialGeometry => importablePartialGeometry.RawValue,
                _ => value.GeoJson,
            }, 
            value switch
            {
                ImportablePartialGeometry importablePartialGeometry => importablePartialGeometry.RawValue,
                _ => value.GeoJson,
            });
    }
}
