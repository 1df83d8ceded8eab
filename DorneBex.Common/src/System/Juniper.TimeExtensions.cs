/*
 * Rounds DateTime values to a whole second, minute or hour, and formats elapsed time as short
 * relative phrases. The rounding methods split off the ticks past the unit boundary and add back
 * zero or one unit; both GetTimeAgo overloads measure the time against now and hand the span to
 * ToTimeAgo.
 */
namespace System;

public static class TimeExtensions
{
    private static readonly TimeSpan OneSecondTimeSpan = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan OneMinuteTimeSpan = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan OneHourTimeSpan = TimeSpan.FromHours(1);

    public static DateTime ToNearestSecond(this DateTime dateTime, MidpointRounding rounding = MidpointRounding.ToZero)
    {
        // MinValue and MaxValue come back unchanged, which also keeps MaxValue from overflowing
        // when rounded up.
        if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            return dateTime;

        var extraTicks = dateTime.Ticks % OneSecondTimeSpan.Ticks;
        // The fraction of a second rounds to 0 or 1. With the default ToZero it is always 0, so
        // this truncates; with AwayFromZero, 12:00:00.6 gives extraTicks 6,000,000, ratio 0.6
        // rounds to 1, result 12:00:01.
        var ratio      = Math.Round((double)extraTicks / OneSecondTimeSpan.Ticks, rounding);

        return dateTime.AddTicks(-extraTicks).AddSeconds(ratio);
    }

    public static DateTime ToNearestMinute(this DateTime dateTime, MidpointRounding rounding = MidpointRounding.ToZero)
    {
        if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            return dateTime;

        var extraTicks = dateTime.Ticks % OneMinuteTimeSpan.Ticks;
        var ratio      = Math.Round((double)extraTicks / OneMinuteTimeSpan.Ticks, rounding);

        return dateTime.AddTicks(-extraTicks).AddMinutes(ratio);
    }

    public static DateTime ToNearestHour(this DateTime dateTime, MidpointRounding rounding = MidpointRounding.ToZero)
    {
        if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            return dateTime;

        var extraTicks = dateTime.Ticks % OneHourTimeSpan.Ticks;
        var ratio      = Math.Round((double)extraTicks / OneHourTimeSpan.Ticks, rounding);

        return dateTime.AddTicks(-extraTicks).AddHours(ratio);
    }

    /// <summary>
    /// Returns a string of this date in relation the current date and time. For example, "Today" or "2 Hours Ago"
    /// </summary>
    /// <param name="time"></param>
    /// <param name="formatProvider"></param>
    /// <returns></returns>
    public static string GetTimeAgo(this DateTime time, IFormatProvider? formatProvider = null)
    {
        var now     = DateTime.Now;
        var elapsed = now - time;

        return ToTimeAgo(elapsed, time, formatProvider);
    }

    /// <summary>
    /// Returns a string of this date in relation the current date and time. For example, "Today" or "2 Hours Ago"
    /// </summary>
    /// <param name="time"></param>
    /// <param name="formatProvider"></param>
    /// <returns></returns>
    public static string GetTimeAgo(this DateTimeOffset time, IFormatProvider? formatProvider = null)
    {
        var now     = DateTimeOffset.Now;
        var elapsed = now - time;

        // Elapsed uses the full offset value; only the date part is passed on, for the long-range
        // formatting.
        return ToTimeAgo(elapsed, time.Date, formatProvider);
    }

    private static string ToTimeAgo(TimeSpan elapsed, DateTime date, IFormatProvider? formatProvider = null)
    {
        // Negative totals mean the time is in the future. Past values step up by size: under 120
        // seconds, under an hour in minutes, then hours, then days below a week, then a date. For
        // example 156 minutes elapsed is 2.6 hours, shown as "3 hours ago".
        switch (elapsed.TotalSeconds)
        {
            // Future cases: more than one day away reports days, from two hours reports hours,
            // otherwise minutes, each prefixed with "+".
            case < 0 when Math.Abs(elapsed.TotalDays) > 1:
                return "+" + Math.Abs(elapsed.TotalDays).ToString("N0", formatProvider)                              + " days from now";
            case < 0 when Math.Abs(elapsed.TotalHours) >= 2:
                return "+" + Math.Abs(elapsed.TotalHours).ToString("N0", formatProvider)                             + " hours from now";
            case < 0:
                return "+" + Math.Abs(elapsed.TotalMinutes).ToString("N0", formatProvider)                           + " minutes from now";
            case < 60 * 2:
                return "seconds ago";
            case < 60 * 60:
                return string.Create(formatProvider, $"{elapsed.TotalMinutes:N0} min ago");
            default:
            {
                // Between 60 and 120 minutes the wording is fixed, so 90 minutes reads "1 hour
                // ago".
                if (elapsed.TotalMinutes < 120)
                    return                              "1 hour ago";

                if (elapsed.TotalHours < 24)
                    return string.Create(formatProvider, $"{elapsed.TotalHours:N0} hours ago");

                if (elapsed.TotalDays < 7)
                    return string.Create(formatProvider, $"{elapsed.TotalDays:N0} days ago");

                // Past a week: month and day for dates in the current year, otherwise the short
                // date pattern.
                return date.Year == DateTimeOffset.Now.Year
                           ? date.ToString("M",                              formatProvider)
                           : date.ToString("d",                              formatProvider);
            }
        }
    }

    /// <summary>
    /// Returns a string of days (if less than a year of days) otherwise of rounded years
    /// </summary>
    /// <param name="elapsed"></param>
    /// <param name="formatProvider"></param>
    /// <returns></returns>
    public static string ToDaysOrYearsAgo(this TimeSpan elapsed, IFormatProvider? formatProvider = null)
    {
        // Dividing by 365 ignores leap days. Below 1.1 years, about 401 days, the result is whole
        // days with a "d" suffix and a "+" for negative spans; beyond that one decimal of years,
        // so 500 days gives 1.37 and prints "1.4 years".
        var years = elapsed.TotalDays / 365;

        switch (years)
        {
            case < 1.1:
            {
                if (years < 0)
                    return "+" + Math.Abs(elapsed.TotalDays).ToString("N0", formatProvider)                              + "d";

                return elapsed.TotalDays.ToString("N0", formatProvider) + "d";
            }
            default:
                return string.Create(formatProvider, $"{years:0.#} years");
        }
    }
}
