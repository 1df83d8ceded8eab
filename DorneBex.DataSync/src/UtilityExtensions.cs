/*
 * Small extension helpers: date rebasing, id normalization and a deterministic palette color for
 * an object.
 */
using DorneBex.DataSync.Model.Helpers;

// ReSharper disable once CheckNamespace
namespace DorneBex.DataSync;

static class UtilityExtensions
{
    /// <summary>
    /// Keeps value's distance from the reference day (default today) but moves it so it is measured
    /// from today. With reference 2020-01-01 and value 2020-01-05 10:30, the result is four days
    /// after today at 10:30 in value's offset. Sub-second parts are dropped.
    /// </summary>
    public static DateTimeOffset AdjustToRelativeDate(
        this DateTimeOffset value,
        DateTimeOffset? relativeDate = null)
    {
        var currentDate = DateTimeOffset.Now.Date;
        var timeSpan = value - (relativeDate?.Date ?? currentDate);

        var adjustedDate = currentDate.Add(timeSpan);

        return new DateTimeOffset(adjustedDate.Year, adjustedDate.Month, adjustedDate.Day,
            value.Hour, value.Minute, value.Second, value.Offset);
    }

    internal static string? NormalizeId(this string? id)
    {
        if (id is null)
        {
            return null;
        }

        // Ids that already match the pattern are returned unchanged; all others go through the
        // helper.
        return JsonSerializeHelper.ValidIdRegex.IsMatch(id) ? id : JsonSerializeHelper.NormalizeId(id);
    }

    private static readonly string[] ColorOptions = ["#2196F3", "#F44336", "#4CAF50", "#FFC107", "#673AB7", "#00BCD4", "#27AE60", "#2980B9", "#F39C12"];
    /// <summary>
    /// Picks from the palette by hash code, so the same object gives the same color as long as its
    /// hash code doesn't change. A hash of -13 becomes 13, and 13 % 9 = 4 selects the fifth entry.
    /// </summary>
    public static string GetColor(this object thing)
    {
        var index = thing.GetHashCode();

        if (index < 0)
        {
            index = Math.Abs(index);
        }

        var bucket = index % ColorOptions.Length;

        return ColorOptions[bucket];
    }
}
