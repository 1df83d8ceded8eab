/*
 * Binding converter that turns an AppIcon value into an icon control of size 20 through
 * AppIconView.GetIconControl, passes any other value through unchanged, and refuses to convert
 * back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorneBex.Wpf.Views;

public class AppIconControlConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DorneBex.Mvvm.AppIcon icon)
        {
            return AppIconView.GetIconControl(icon, 20d);
        }
        return value;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
