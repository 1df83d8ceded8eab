/*
 * Value converter that negates booleans in both directions, so a binding can show the opposite of
 * a flag; any non-bool value, including null, is returned unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.ServiceApp.Views.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return !System.Convert.ToBoolean(value);
        }
        return value;
    }

    /// <summary>
    /// Uses the same rule as Convert, so a two-way binding round-trips: true becomes false, then
    /// true again.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return !System.Convert.ToBoolean(value);
        }
        return value;
    }
}
