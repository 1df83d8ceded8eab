using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.ServiceApp.Views.Converters;

/// <summary>
/// Checks a toggle when the bound value (null allowed) is the enum member named by the converter
/// parameter, as the enum editor's toggles use it; checking a toggle writes that member back.
/// </summary>
public class NullableToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.Ordinal);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unchecking a toggle leaves the value as it is; the toggle that gets checked sets it.
        if (value is not true || parameter is null)
            return Binding.DoNothing;

        var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return enumType.IsEnum ? Enum.Parse(enumType, parameter.ToString()!) : parameter;
    }
}
