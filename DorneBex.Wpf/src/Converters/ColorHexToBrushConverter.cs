using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Collections.Generic;

namespace DorneBex.Wpf.Converters;

/// <summary>
/// A <see cref="Color"/> to <see cref="Brush"/> converter for XAML usage with Color strings like #000000 and #00FF00.
/// </summary>
public sealed class ColorHexToBrushConverter : IValueConverter
{
    /// <summary>
    /// The cache is static and shared by every converter instance, with keys compared without case,
    /// so "#ff0000" and "#FF0000" reuse one brush. Entries are never removed, and the dictionary
    /// has no locking, so it assumes use from the UI thread.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> _cachedBrushes =
        new Dictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Converts a color hex string value to a <see cref="SolidColorBrush"/> value.
    /// </summary>
    /// <param name="value">The color hex string value to convert.</param>
    /// <param name="targetType">The target type value.</param>
    /// <param name="parameter">The optional parameter value.</param>
    /// <param name="culture">The culture value.</param>
    /// <returns>A <see cref="SolidColorBrush"/> object generated from the given color hex string.</returns>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null and the empty string both fall back to DimGray and are never cached.
        if (value == null || value is string emptyString && emptyString == string.Empty)
            return Brushes.DimGray;

        string? hexValue = value as string;

        if (hexValue != null)
        {
            // A hex string that fails to parse throws inside GetColorFromHexString and is not
            // added to the cache.
            if (!_cachedBrushes.TryGetValue(hexValue, out SolidColorBrush? brush))
            {
                var color = hexValue.GetColorFromHexString();
                brush = new SolidColorBrush(color);
                _cachedBrushes[hexValue] = brush;
            }
            return brush;
        }

        // A non-string value, such as a brush that is already built, passes through unchanged.
        return value;
    }

    /// <summary>
    /// Converts back a color hex string value to a <see cref="SolidColorBrush"/> value.
    /// </summary>
    /// <param name="value">The color hex string value to convert back.</param>
    /// <param name="targetType">The target type value.</param>
    /// <param name="parameter">The optional parameter value.</param>
    /// <param name="culture">The culture value.</param>
    /// <returns>The equivalent color hex string generated from a <see cref="SolidColorBrush"/> object.</returns>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is SolidColorBrush scb)
            return scb.Color.ConvertColorToString();

        // Anything other than a SolidColorBrush converts back to null.
        return default!;
    }
}
