using System.Globalization;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Media;

namespace ELBELIA.ServiceApp.Views.Converters;

/// <summary>
/// Prints a colour (or a solid brush's colour) as the text the notification view's triggers
/// compare with: the name of a named colour such as "DarkGray", otherwise "#RRGGBB".
/// </summary>
public class PrintTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Color? color = value switch
        {
            Color c => c,
            SolidColorBrush brush => brush.Color,
            _ => null
        };

        if (color is null)
            return value?.ToString() ?? string.Empty;

        var named = typeof(Colors)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(p => (Color)p.GetValue(null)! == color.Value);

        return named?.Name ?? $"#{color.Value.R:X2}{color.Value.G:X2}{color.Value.B:X2}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
