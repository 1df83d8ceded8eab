using System.Globalization;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;

#pragma warning disable CA1810, CA2002

namespace System;

/// <summary>
/// Provides extension methods for <see cref="ReadOnlySpan{T}" />
/// </summary>
public static class NmeaStringSpanExtensions
{
    #region Fields

    private const string _feetUnit = "F";
    private const string _fix2D = "2";
    private const string _fix3D = "3";
    private const string _fixNotAvailable = "1";
    private const string _meterUnit = "M";
    private const string _mode1Manual = "M";
    private const string _nmeaEast = "E";
    private const string _nmeaNorth = "N";
    private const string _nmeaSouth = "S";
    private const string _nmeaWest = "W";
    private const string _utcTimeStampFormat1 = "HHmmss.ff";
    private const string _utcTimeStampFormat2 = "HHmmss.f";
    private const string _utcTimeStampFormat3 = "HHmmss.fff";
    private const string _utcTimeStampFormat4 = "HHmmss";

    #endregion

    #region Methods

    /// <summary>
    /// Gets the utc time.
    /// </summary>
    /// <param name="timeString">The time string.</param>
    /// <returns>
    ///     <see cref="DateTime" />.
    /// </returns>
    public static DateTime? InternalGetUtcTime(in ReadOnlySpan<char> timeString)
    {
        if (timeString.IsEmpty || timeString.Length == 0)
        {
            return null;
        }

        // Only commas are trimmed here, and only for the first format; the later formats are tried
        // against the untrimmed span, so ",123519" parses only as "HHmmss.ff" input or through the
        // comma-skipping step below.
        var timeSpan = timeString.Trim(',');

        // Try the most common NMEA version first.
        if (DateTime.TryParseExact(timeSpan, _utcTimeStampFormat1,
            DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var time))
        {
            // AssumeUniversal without AdjustToUniversal yields a local-kind value, so
            // ToUniversalTime is needed to get a UTC-kind result with the parsed clock time.
            return time.ToUniversalTime();
        }

        // Try a version with a single fractional digit.
        if (DateTime.TryParseExact(timeString, _utcTimeStampFormat2,
            DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out time))
        {
            return time.ToUniversalTime();
        }

        // Try a more complex version.
        if (DateTime.TryParseExact(timeString, _utcTimeStampFormat3,
            DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out time))
        {
            return time.ToUniversalTime();
        }

        // Try another less complex one.
        if (DateTime.TryParseExact(timeString, _utcTimeStampFormat4,
            DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out time))
        {
            return time.ToUniversalTime();
        }

        // Try stripping off leading or trailing data
        // There is a known issue where sometimes extra info shows-up before the time.
        // The 'MT100 Range Pro' plus a quick survey in Terrastar has been noted as a culprit, however it has also been seen on X10 GPS devices.
        var findIdx = timeString.IndexOf(',');
        // Drops everything up to and including the first comma and retries on the rest, so
        // "X,123519.00" parses as "123519.00"; each pass removes at least one character, so the
        // recursion ends.
        if (findIdx > -1)
        {
            return InternalGetUtcTime(timeString[(findIdx + 1)..]);
        }

        // Validate other formats
        var dt = DateTime.Now;

        // Fallback path: it keeps only the first six digits before the dot and the fraction after
        // it, and stamps them onto today's local date with an unspecified kind, unlike the UTC
        // results above.
        int hour = 0, minute = 0, second = 0, millisecond = 0;

        // Get variable data based on the time format
        foreach (var lc in timeString.Split('.'))
        {
            // By index, grab the appropriate segment
            switch (lc.Index)
            {
                // Get hours/minutes/seconds
                case 0:
                    // Validate length = hours + minutes + seconds
                    if (lc.Data.Length >= 6)
                    {
                        // Get values
                        var timeInteger = lc.Data[..2].ParseNmeaInt();
                        var minuteInteger = lc.Data.Slice(2, 2).ParseNmeaInt();
                        var secondInteger = lc.Data.Slice(4, 2).ParseNmeaInt();

                        // Validate ints before assigning
                        if (!(timeInteger.HasValue && minuteInteger.HasValue && secondInteger.HasValue))
                        {
                            // A failed slice parse yields zero rather than null from ParseNmeaInt,
                            // so in practice this rejects only empty slices; out-of-range values
                            // such as hour 25 are rejected before the DateTime is built.
                            return null;
                        }

                        // Assign
                        hour = timeInteger.Value;
                        minute = minuteInteger.Value;
                        second = secondInteger.Value;
                    }
                    else
                    {
                        return null;
                    }

                    break;

                // Get milliseconds
                case 1:
                    if (lc.Data.Length >= 2)
                    {
                        // The first three fraction digits are scaled to milliseconds, so ".12"
                        // gives 120 ms; a single digit is ignored and leaves 0.
                        var fraction = lc.Data.Length > 3 ? lc.Data[..3] : lc.Data;
                        millisecond = (fraction.ParseNmeaInt() ?? 0) * (fraction.Length == 2 ? 10 : 1);
                    }

                    break;
            }
        }

        if (hour is < 0 or > 23 || minute is < 0 or > 59 || second is < 0 or > 59 || millisecond is < 0 or > 999)
        {
            return null;
        }

        // Return when done
        return new DateTime(dt.Year, dt.Month, dt.Day, hour, minute, second, millisecond);
    }

    /// <summary>
    /// Parses the fix quality.
    /// </summary>
    /// <param name="fixIndicatorString">The fix indicator string.</param>
    /// <returns>
    ///     <see cref="FixQuality" />.
    /// </returns>
    public static FixQuality ParseFixQuality(this in ReadOnlySpan<char> fixIndicatorString)
    {
        // Empty input maps to the enum's zero value; any other integer is cast even if FixQuality
        // defines no member for it.
        return (FixQuality)Enum.ToObject(typeof(FixQuality), ParseNmeaInt(in fixIndicatorString) ?? 0);
    }

    /// <summary>
    /// Parses the mode1.
    /// </summary>
    /// <param name="mode1String">The mode1 string.</param>
    /// <returns>
    ///     <see cref="SatelliteSelection" />.
    /// </returns>
    public static SatelliteSelection ParseMode1(this in ReadOnlySpan<char> mode1String)
    {
        // Only an exact "M" means manual; empty or any other text is treated as automatic.
        return mode1String.SequenceEqual(_mode1Manual) ? SatelliteSelection.Manual : SatelliteSelection.Automatic;
    }

    /// <summary>
    /// Parses the mode2.
    /// </summary>
    /// <param name="mode2String">The mode2 string.</param>
    /// <returns>
    ///     <see cref="FixType" />.
    /// </returns>
    public static FixType ParseMode2(this in ReadOnlySpan<char> mode2String)
    {
        if (mode2String.SequenceEqual(_fixNotAvailable))
        {
            return FixType.NotAvailable;
        }

        if (mode2String.SequenceEqual(_fix2D))
        {
            return FixType.TwoDimensional;
        }

        return mode2String.SequenceEqual(_fix3D) ? FixType.ThreeDimensional : FixType.Unknown;
    }

    /// <summary>
    /// Parses the nmea checksum.
    /// </summary>
    /// <param name="checksumString">The checksum string.</param>
    /// <returns>
    ///     <see cref="int" />.
    /// </returns>
    public static int? ParseNmeaChecksum(this in ReadOnlySpan<char> checksumString)
    {
        if (checksumString.IsEmpty || checksumString.Length == 0)
        {
            return null;
        }

        var trimmedChecksum = checksumString.TrimEnd().TrimStart('*');
        if (trimmedChecksum.IsEmpty || trimmedChecksum.Length == 0)
        {
            return null;
        }

        // The parse result is ignored, so invalid hex such as "*ZZ" returns 0 rather than null;
        // only empty input, or a lone "*", returns null.
        int.TryParse(trimmedChecksum, NumberStyles.HexNumber,
          CultureInfo.InvariantCulture, out var result);

        return result;
    }

    /// <summary>
    /// Parses the date.
    /// </summary>
    /// <param name="dateString">The date string.</param>
    /// <returns>
    ///     <see cref="DateTime" />.
    /// </returns>
    public static DateTime ParseNmeaDateTime(this in ReadOnlySpan<char> dateString)
    {
        // Requires exactly DDMMYY; any other length, including empty, returns DateTime.MinValue
        // instead of null.
        if (dateString.IsEmpty || dateString.Length != 6)
        {
            return DateTime.MinValue;
        }

        // Get values
        int? day = dateString[..2].ParseNmeaInt();
        int? month = dateString.Slice(2, 2).ParseNmeaInt();
        // Two-digit years pivot at 40: "41" to "99" become 1941 to 1999 and "00" to "40" become
        // 2000 to 2040. Example: "230394" is 23 March 1994.
        int? year = dateString.Slice(4, 2).ParseNmeaInt() > 40 ? dateString.Slice(4, 2).ParseNmeaInt() + 1900 : dateString.Slice(4, 2).ParseNmeaInt() + 2000;

        // Validate ints before assigning
        return year.HasValue && month.HasValue && day.HasValue
            && month.Value is >= 1 and <= 12
            && day.Value >= 1 && day.Value <= DateTime.DaysInMonth(year.Value, month.Value)
            ? new(year.Value, month.Value, day.Value)
            : DateTime.MinValue;
    }

    /// <summary>
    /// Parses the direction.
    /// </summary>
    /// <param name="directionString">The direction string.</param>
    /// <returns>
    ///     <see cref="Direction" />.
    /// </returns>
    public static Direction ParseNmeaDirection(this in ReadOnlySpan<char> directionString)
    {
        if (directionString.SequenceEqual(_nmeaNorth))
        {
            return Direction.North;
        }

        if (directionString.SequenceEqual(_nmeaEast))
        {
            return Direction.East;
        }

        if (directionString.SequenceEqual(_nmeaSouth))
        {
            return Direction.South;
        }

        return directionString.SequenceEqual(_nmeaWest) ? Direction.West : Direction.Unknown;
    }

    /// <summary>
    /// Parses the double.
    /// </summary>
    /// <param name="doubleString">The double string.</param>
    /// <returns>
    ///     <see cref="double" />.
    /// </returns>
    public static double? ParseNmeaDouble(this in ReadOnlySpan<char> doubleString)
    {
        if (doubleString.IsEmpty || doubleString.Length == 0)
        {
            return null;
        }

        var trimmedDouble = doubleString.TrimEnd();
        if (trimmedDouble.IsEmpty || trimmedDouble.Length == 0)
        {
            return null;
        }

        // NumberStyles.Any with the invariant culture accepts signs, thousands separators and
        // exponents, and always uses '.' as the decimal point.
        return double.TryParse(trimmedDouble, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    /// <summary>
    /// Parses the integer.
    /// </summary>
    /// <param name="integerString">The integer string.</param>
    /// <returns>
    ///     <see cref="int" />.
    /// </returns>
    public static int? ParseNmeaInt(this in ReadOnlySpan<char> integerString)
    {
        if (integerString.IsEmpty || integerString.Length == 0)
        {
            return null;
        }

        var trimmedInteger = integerString.TrimEnd();
        if (trimmedInteger.IsEmpty || trimmedInteger.Length == 0)
        {
            return null;
        }

        // The parse result is ignored, so non-numeric text returns 0, not null; callers can tell
        // only empty input apart.
        int.TryParse(trimmedInteger, NumberStyles.Any, CultureInfo.InvariantCulture, out var result);

        return result;
    }

    /// <summary>
    /// Parses the integer hex.
    /// </summary>
    /// <param name="integerString">The integer string.</param>
    /// <returns>
    ///     <see cref="int" />.
    /// </returns>
    public static int? ParseNmeaIntHex(this in ReadOnlySpan<char> integerString)
    {
        if (integerString.IsEmpty || integerString.Length == 0)
        {
            return null;
        }

        var trimmedInteger = integerString.TrimEnd();
        if (trimmedInteger.IsEmpty || trimmedInteger.Length == 0)
        {
            return null;
        }

        // As with ParseNmeaInt, an invalid hex string returns 0 rather than null.
        int.TryParse(trimmedInteger, NumberStyles.HexNumber,
          CultureInfo.InvariantCulture, out var result);

        return result;
    }

    /// <summary>
    /// Parses the nmea unit.
    /// </summary>
    /// <param name="unitString">The unit string.</param>
    /// <returns>
    ///     <see cref="NmeaUnit" />.
    /// </returns>
    public static NmeaUnit ParseNmeaUnit(this in ReadOnlySpan<char> unitString)
    {
        if (unitString.SequenceEqual(_meterUnit))
        {
            return NmeaUnit.Meters;
        }

        return unitString.SequenceEqual(_feetUnit) ? NmeaUnit.Feet : NmeaUnit.Unknown;
    }

    /// <summary>
    /// Parses the utc time.
    /// </summary>
    /// <param name="timeString">The time string.</param>
    /// <returns>
    ///     <see cref="DateTime" />.
    /// </returns>
    public static DateTime? ParseNmeaUtcTime(this in ReadOnlySpan<char> timeString)
    {
        return timeString.ParseNmeaUtcTime(DateTime.UtcNow);
    }

    /// <summary>
    /// Parse with a specified UTC reference time.
    /// Internal seam for testing: lets tests verify midnight-wrap behaviour
    /// without patching the system clock.
    /// </summary>
    /// <param name="timeString">NMEA UTC time span.</param>
    /// <param name="utcNow">The UTC instant to use as "now".</param>
    /// <returns>Parsed UTC <see cref="DateTime"/>, or null if unparseable.</returns>
    internal static DateTime? ParseNmeaUtcTime(this in ReadOnlySpan<char> timeString, DateTime utcNow)
    {
        var utcTime = InternalGetUtcTime(timeString);
        if (utcTime is null)
        {
            return null;
        }

        // The parsed time of day is placed on the reference date and then moved by a day when it
        // lies more than 12 hours from now. Example: now 00:05 and "235900" gives yesterday 23:59,
        // not today.
        var dt = DateTime.SpecifyKind(utcNow.Date + utcTime.Value.TimeOfDay, DateTimeKind.Utc);
        var offset = dt - utcNow;

        if (offset > TimeSpan.FromHours(12))
        {
            return dt.AddDays(-1d);
        }

        if (offset < TimeSpan.FromHours(-12))
        {
            return dt.AddDays(1d);
        }

        return dt;
    }

    #endregion
}
