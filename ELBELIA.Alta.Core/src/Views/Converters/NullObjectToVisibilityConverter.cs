/*
 * Turns a bound value into Visibility. A bool goes through WPF's BooleanToVisibilityConverter,
 * where true gives Visible and false gives Collapsed. Any other value gives Hidden for null and
 * Visible otherwise. ConvertBack always defers to the boolean converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ELBELIA.Alta.Views.Converters
{
    public class NullObjectToVisibilityConverter : IValueConverter
    {
        private readonly BooleanToVisibilityConverter _booleanConverter;

        public NullObjectToVisibilityConverter()
        {
            _booleanConverter = new BooleanToVisibilityConverter();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                return _booleanConverter.Convert(value, targetType, parameter, culture);
            }
            // Hidden, unlike Collapsed, keeps the element's layout space while it is invisible.
            return value == null ? Visibility.Hidden : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return _booleanConverter.ConvertBack(value, targetType, parameter, culture);
        }
    }
}
