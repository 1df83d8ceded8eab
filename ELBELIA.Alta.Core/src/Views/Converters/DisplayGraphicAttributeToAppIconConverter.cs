/*
 * Turns a bound value into an AppIcon by reading the DisplayGraphicAttribute on the value's type
 * or, for an enum type that has none, on the enum member that matches the value. Null input gives
 * null, and any value with no attribute found gives AppIcon.None.
 */
using System.Globalization;
using System.Windows.Data;
using System.Reflection;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.Views.Converters;

public class DisplayGraphicAttributeToAppIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return null;
        }
        var type = value.GetType();
        var displayGraphicAttribute = type.GetCustomAttribute<DisplayGraphicAttribute>();
        if (displayGraphicAttribute is null
            && type.BaseType == typeof(Enum))
        {
            // Enum.GetName returns null when no single named member has this value, such as a
            // combined flags value, so that value falls through to AppIcon.None.
            var enumName = Enum.GetName(type, value);
            if (enumName is not null)
            {
                var field = type.GetField(enumName);
                if (field is not null)
                {
                    displayGraphicAttribute = Attribute.GetCustomAttribute(field, typeof(DisplayGraphicAttribute)) as DisplayGraphicAttribute;
                }
            }
        }
        return displayGraphicAttribute?.Icon ?? AppIcon.None;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The conversion is one-way, so a two-way binding that writes back through this converter
        // throws.
        throw new NotSupportedException();
    }
}
