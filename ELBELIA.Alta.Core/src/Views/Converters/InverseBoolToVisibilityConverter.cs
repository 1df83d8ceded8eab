/*
 * Maps a bool to Visibility inversely: true gives Collapsed, while false or a non-bool gives
 * Visible. A parameter reading "true" flips the input first, and ConvertBack reverses the mapping.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ELBELIA.Alta.Views.Converters
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isVisible = false;
            if (value is bool boolValue)
            {
                isVisible = boolValue;
            }

            // A non-string parameter throws InvalidCastException, and a string that isn't "true"
            // or "false" makes bool.Parse throw FormatException.
            if (parameter != null && bool.Parse((string)parameter))
            {
                isVisible = !isVisible;
            }

            return isVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Collapsed maps back to true; Hidden and Visible both give false.
            bool isVisible = value is Visibility visibility && visibility == Visibility.Collapsed;

            if (parameter != null && bool.Parse(parameter.ToString()))
            {
                isVisible = !isVisible;
            }

            return isVisible;
        }
    }
}
