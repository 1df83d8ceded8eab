using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorneBex.Wpf.Converters
{
    /// <summary>
    /// This converter is used on visibility value that returns System.Windows.Visibility.Collapsed
    /// when the item is null or the value is just a blank string or empty collection.
    /// This should be used instead of a normal BooleanToVisibilityConverter
    /// because it will also return System.Windows.Visibility.Collapsed if the
    /// value is just a blank string or empty collection.
    /// </summary>
    public class NullOrEmptyToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only ICollection is checked for emptiness; other enumerables, even empty ones, are
            // Visible, as is a whitespace-only string.
            return value switch
            {
                string str when string.IsNullOrEmpty(str) => Visibility.Collapsed,
                System.Collections.ICollection collection when collection.Count == 0 => Visibility.Collapsed,
                null => Visibility.Collapsed,
                _ => Visibility.Visible,
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
