using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorneBex.Wpf.Converters
{
    /// <summary>
    /// Converts boolean values to <see cref="Visibility.Visible"/> or
    /// <see cref="Visibility.Hidden"/>.
    /// </summary>
    public sealed class FalseToHiddenConverter : IValueConverter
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
            // Any non-bool value, including null, is treated as false and so shows as Hidden.
            bool convertValue = false;
            if (value is bool)
            {
                convertValue = (bool)value;
            }

            // The parameter must be the string "True" or "False"; any other string throws
            // FormatException, and a non-string throws InvalidCastException.
            if (parameter != null && Boolean.Parse((string)parameter))
            {
                convertValue = !convertValue;
            }

            return (convertValue) ? Visibility.Visible : Visibility.Hidden;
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
            if (value is Visibility && (Visibility)value == Visibility.Visible)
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
