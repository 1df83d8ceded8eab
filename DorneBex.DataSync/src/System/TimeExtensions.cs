/*
 * Rounds DateTime values to whole seconds, minutes or hours, and renders elapsed time as short
 * English phrases. Each rounding method splits off the ticks below its unit, rounds their fraction
 * of that unit, and adds back zero or one unit. The relative-time methods subtract the input from
 * the current local time and pass the span to one formatter, which picks a phrase by threshold.
 */
namespace System;

internal static class TimeExtensions
{
    private static readonly TimeSpan OneSecondTimeSpan = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan OneMinuteTimeSpan = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan OneHourTimeSpan = TimeSpan.FromHours(1);

    public static DateTime ToNearestSecond(this DateTime dateTime, MidpointRounding rounding = MidpointRounding.ToZero)
    {
        // The two extremes come back unchanged; rounding MaxValue up would pass the last
        // representable tick and make the Add call throw.
        if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            return dateTime;

        var oldTicks = dateTime.Ticks % OneSecondTimeSpan.Ticks;
        // The fraction lies in [0, 1), so the default ToZero always truncates: 12:00:00.7 gives
        // 0.7, which rounds to 0 and yields 12:00:00, while AwayFromZero would give 12:00:01.
        var newTicks = Math.Round((double) oldTicks / OneSecondTimeSpan.Ticks, rounding);
        return dateTime.AddTicks(-oldTicks).AddSeconds(newTicks);
    }

    public static DateTime ToNearestMinute(this DateTime dateTime, MidpointRounding rounding = MidpointRounding.ToZero)
    {
        if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            return dateTime;

        var oldTicks = dateTime.Ticks % OneMinuteTimeSpan.Ticks;
        var newTicks = Math.Round((double) oldTicks / OneMinuteTimeSpan.Ticks, rounding);
        return dateTime.AddTicks(-oldTicks).AddMinutes(newTicks);
    }

    public static DateTime ToNearestHour(this DateTime dateTime, MidpointRounding rounding = MidpointRounding.ToZero)
    {
        if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            return dateTime;

        var oldTicks = dateTime.Ticks % OneHourTimeSpan.Ticks;
        var newTicks = Math.Round((double) oldTicks / OneHourTimeSpan.Ticks, rounding);
        return dateTime.AddTicks(-oldTicks).AddHours(newTicks);
    }

    public static string GetTimeAgo(this DateTime time, IFormatProvider? formatProvider = null)
        => ToTimeAgo(DateTime.Now - time, time, formatProvider);

    /// <summary>
    /// Only the date part of the offset value is passed on, and it is used only for the calendar
    /// fallback past seven days.
    /// </summary>
    public static string GetTimeAgo(this DateTimeOffset time, IFormatProvider? formatProvider = null)
        => ToTimeAgo(DateTimeOffset.Now - time, time.Date, formatProvider);


    private static string ToTimeAgo(TimeSpan elapsed, DateTime date, IFormatProvider? formatProvider = null)
    {
        // For future times, a span over a day shows days, two hours or more shows hours, and
        // anything shorter shows minutes, so 90 minutes ahead gives "+90 minutes from now".
        if (elapsed.TotalSeconds < 0)
        {
            if (Math.Abs(elapsed.TotalDays) > 1)
                return $"+{Math.Abs(elapsed.TotalDays).ToString("N0", formatProvider)} days from now";
            if (Math.Abs(elapsed.TotalHours) >= 2)
                return $"+{Math.Abs(elapsed.TotalHours).ToString("N0", formatProvider)} hours from now";
            return $"+{Math.Abs(elapsed.TotalMinutes).ToString("N0", formatProvider)} minutes from now";
        }

        if (elapsed.TotalMinutes < 2)
            return "seconds ago";

        if (elapsed.TotalMinutes < 60)
            return $"{elapsed.TotalMinutes.ToString("N0", formatProvider)} min ago";

        // This covers 60 up to 120 minutes, so 90 minutes ago reads "1 hour ago" instead of a
        // rounded 2.
        if (elapsed.TotalHours < 2)
            return "1 hour ago";

        if (elapsed.TotalHours < 24)
            return $"{elapsed.TotalHours.ToString("N0", formatProvider)} hours ago";

        if (elapsed.TotalDays < 7)
            return $"{elapsed.TotalDays.ToString("N0", formatProvider)} days ago";

        // From seven days on, the date is shown instead: month and day within the current local
        // year, otherwise the culture's short date.
        if (date.Year == DateTimeOffset.Now.Year)
            return date.ToString("M", formatProvider);

        return date.ToString("d", formatProvider);
    }

    /// <summary>
    /// Show datetime as days(d), or year(s) precision
    ///
    /// EXAMPLE
    /// |
    /// |--3d
    /// |
    /// |--2 years
    /// </summary>
    public static string ToDaysOrYearsAgo(this TimeSpan elapsed, IFormatProvider? formatProvider = null)
    {
        var yearsElapsed = elapsed.TotalDays / 365;

        // Days are shown up to 1.1 years, about 401 days: 400 days gives "400d", while 500 days
        // gives 1.369…, which formats as "1.4 years".
        if (yearsElapsed < 1.1)
        {
            if (yearsElapsed < 0)
                return $"+{Math.Abs(elapsed.TotalDays).ToString("N0", formatProvider)}d";

            return elapsed.TotalDays.ToString("N0", formatProvider) + "d";
        }

        return $"{yearsElapsed.ToString("0.#", formatProvider)} years";
    }
}
