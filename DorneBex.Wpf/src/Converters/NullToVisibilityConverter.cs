using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorneBex.Wpf.Converters;

/// <summary>
/// This converter is used on visibility value that returns System.Windows.Visibility.Collapsed
/// when the item is null, false or the value is just a blank string.
/// This should be used instead of a normal BooleanToVisibilityConverter
/// because it will also return System.Windows.Visibility.Collapsed if the
/// value is null or just a blank string.
/// </summary>
public class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Converts the specified <paramref name="value"/> to a <see cref="Visibility"/>.
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <param name="targetType">Type to convert to.</param>
    /// <param name="parameter">Optional custom parameter.</param>
    /// <param name="culture">Culture to convert to.</param>
    /// <returns>A <see cref="Visibility"/>.</returns>
    public object Convert(object value, Type targetType,
           object parameter, CultureInfo culture)
    {
        Visibility retVal = InternalConvert(value, targetType, parameter, culture);
        // Only the exact string "2" inverts; any other parameter is passed on unchanged to
        // BooleanToVisibilityConverter for bools.
        if (parameter != null && parameter is string && (string)parameter == "2")
        {
            // Invert the value
            if (retVal is Visibility.Hidden || retVal is Visibility.Collapsed)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }
        else
        {
            return retVal;
        }
    }

    /// <summary>
    /// Converts back value. This is not implemented in this converter.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="targetType">Type.</param>
    /// <param name="parameter">Custom parameter.</param>
    /// <param name="culture">Culture.</param>
    /// <returns>Always throws <see cref="NotImplementedException"/>.</returns>
    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    private static Visibility InternalConvert(object value, Type targetType,
        object parameter, CultureInfo culture)
    {
        switch (value)
        {
            case null:
            {
                // Hide by default if null value
                return Visibility.Collapsed;
            }
            case bool b:
            {
                // The built-in converter maps false to Collapsed; the fallback after it only runs
                // if it returns something other than a Visibility.
                BooleanToVisibilityConverter converter = new();
                object retVal = converter.Convert(value, targetType, parameter, culture);

                if (retVal is Visibility v)
                {
                    return v;
                }

                return b
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            // A whitespace-only string is not empty and is shown.
            case string stringValue when string.IsNullOrEmpty(stringValue):
            {
                return Visibility.Collapsed;
            }
        }

        // All other values are "not null", so display
        return Visibility.Visible;
    }
}
