using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorneBex.Wpf.Converters;

/// <summary>
/// A XAML binding converter which can be used for binding Double values as strings. Useful for with ranges and wildcard bindings.
/// </summary>
// ref: https://stackoverflow.com/a/44713137
public sealed class DoubleBindingConverter : IValueConverter
{
    /// <summary>
    /// This field holds per-instance state between calls. A converter shared by several bindings,
    /// for example as a resource, mixes up their last strings.
    /// </summary>
    private string? _lastString;

    /// <summary>
    /// Converts a value.
    /// </summary>
    /// <param name="value">The value produced by the binding source.</param>
    /// <param name="targetType">The type of the binding target property.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // This class is used both ways round: string to double here, and double to string below.
        if (value is string valueString)
        {
            if (string.IsNullOrWhiteSpace(valueString))
            {
                return default;
            }
            else
            {
                return System.Convert.ToDouble(valueString);
            }
        }
        else if (value == default)
        {
            return default;
        }
        else if (value is double doubleValue)
        {
            // Edge case: Removes the trailing zero
            if (_lastString != null &&
                doubleValue.ToString() + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == _lastString)
            {
                return _lastString;
            }

            return doubleValue.ToString(CultureInfo.CurrentCulture);
        }
        else
        {
            // Other numeric types are widened to double. Types that cannot convert throw.
            return System.Convert.ToDouble(value);
        }
    }

    /// <summary>
    /// Converts a value.
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <param name="targetType">The type to convert to.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            // This remembers the raw text for the trailing-separator check in Convert. It is set
            // before parsing, so even unparsable text is kept.
            _lastString = stringValue;

            if (string.IsNullOrWhiteSpace(stringValue))
            {
                return default;
            }
            else if (double.TryParse(stringValue, NumberStyles.Any, CultureInfo.CurrentCulture, out double result))
                return result;
            else
                return value;
        }
        else if (value is double doubleValue)
        {
            return doubleValue.ToString(CultureInfo.CurrentCulture);
        }
        else if (value is int intValue)
        {
            return intValue.ToString(CultureInfo.CurrentCulture);
        }
        else
        {
            return value;
        }
    }
}
