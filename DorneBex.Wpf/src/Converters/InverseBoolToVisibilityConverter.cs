using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Visibility = System.Windows.Visibility;

namespace DorneBex.Wpf.Converters
{
    /// <summary>
    /// Converts boolean values to <see cref="Visibility.Collapsed"/> or
    /// <see cref="Visibility.Visible"/>. The opposite to the built-in
    /// WPF BooleanToVisibilityConverter.
    /// </summary>
    public sealed class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Converts the specified <paramref name="value"/> to a <see cref="Visibility"/>.
        /// </summary>
        /// <param name="value"><see cref="bool"/> to convert.</param>
        /// <param name="targetType">Output type.</param>
        /// <param name="parameter">Optional custom parameter.</param>
        /// <param name="culture">Culture to convert to.</param>
        /// <returns>A <see cref="Visibility"/>.</returns>
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Non-bool values count as false and so give Visible.
            bool convertValue = false;
            if (value is bool)
            {
                convertValue = (bool)value;
            }

            // The parameter must be a string parseable as a boolean; "True" inverts the result,
            // and other strings throw.
            if (parameter != null && Boolean.Parse((string)parameter))
            {
                convertValue = !convertValue;
            }

            return (convertValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Converts the specified <paramref name="value"/> to a <see cref="bool"/>.
        /// </summary>
        /// <param name="value"><see cref="Visibility"/> to convert.</param>
        /// <param name="targetType">Output type.</param>
        /// <param name="parameter">Optional custom parameter.</param>
        /// <param name="culture">Culture to convert to.</param>
        /// <returns>A <see cref="bool"/>.</returns>
        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            bool convertValue = false;
            if (value is Visibility && (Visibility)value == Visibility.Collapsed)
            {
                convertValue = true;
            }

            // The parameter is parsed as a boolean string, as in Convert; "True" inverts the result.
            if (parameter != null && Boolean.Parse((string)parameter))
            {
                convertValue = !convertValue;
            }

            return convertValue;
        }
    }
}
