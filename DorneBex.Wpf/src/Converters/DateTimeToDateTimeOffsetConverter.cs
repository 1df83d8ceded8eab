using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorneBex.Wpf.Converters;

/// <summary>
/// A XAML value converter to convert between <see cref="DateTime"/> and
/// <see cref="DateTimeOffset"/> keeping the date, time, and timezone offset
/// as close to the original values as possible.
/// </summary>
public class DateTimeToDateTimeOffsetConverter : IValueConverter
{
    /// <summary>
    /// Converts a nullable <see cref="DateTimeOffset"/> value to a
    /// <see cref="DateTime"/>.
    /// </summary>
    /// <param name="value">The nullable <see cref="DateTimeOffset"/> to convert.</param>
    /// <param name="targetType">The target type value.</param>
    /// <param name="parameter">The optional parameter value.</param>
    /// <param name="culture">The culture value.</param>
    /// <returns>A <see cref="DateTime"/> object representing the <see cref="DateTimeOffset"/>.</returns>
    /// <remarks>
    /// The timezone offset will be lost. The <see cref="DateTimeOffset.DateTime"/>
    /// value is used to get the date and time without the timezone offset.
    /// A <see cref="DateTime"/> value is returned unchanged.
    /// 
    /// A value of <see langword="null"/> is used if the value is null.
    /// </remarks>
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A plain DateTime passes through unchanged, so the converter also works when the source
        // already holds a DateTime.
        if (value is DateTime dateTime)
        {
            return dateTime;
        }

        // Any other type that is not null or a DateTimeOffset throws an InvalidCastException here.
        var dateTimeOffset = (DateTimeOffset?)value;
        // DateTime keeps the clock time as written and drops the offset, so 10:00 at +05:00
        // becomes 10:00 with an Unspecified kind.
        return dateTimeOffset?.DateTime;
    }

    /// <summary>
    /// Converts back a <see cref="DateTime"/> value to a nullable
    /// <see cref="DateTimeOffset"/>.
    /// </summary>
    /// <param name="value">The <see cref="DateTime"/> to convert.</param>
    /// <param name="targetType">The target type value.</param>
    /// <param name="parameter">The optional parameter value.</param>
    /// <param name="culture">The culture value.</param>
    /// <returns>
    /// A nullable <see cref="DateTimeOffset"/> value representing the <see cref="DateTime"/>.
    /// Null is returned if the value is null.
    /// </returns>
    /// <remarks>
    /// The timezone offset of the current system running the XAML will be used.
    /// The offset from UTC time will be lost.
    /// </remarks>
    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The offset applied is the machine's offset at the given date, so daylight-saving
        // changes are taken into account. A Utc-kind DateTime gets a zero offset.
        return value is null ? null : new DateTimeOffset((DateTime)value);
    }
}
