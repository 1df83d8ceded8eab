/*
 * Produces the text shown for an action's target: an actuator shows its DisplayValue when its
 * runtime type has a string property of that name, otherwise its Name, and any other value passes
 * through unchanged.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;
using ELBELIA.Devices.Actuators;

namespace ELBELIA.ConditionalActionPlugin
{
    public class ActionValueToControlConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is IActuator actuator)
            {
                // The property is looked up by reflection on the concrete type; one that exists
                // but holds null or a non-string falls through to Name.
                var displayValueProperty = actuator.GetType().GetProperty("DisplayValue");
                if (displayValueProperty != null)
                {
                    if (displayValueProperty.GetValue(actuator) is string displayValue)
                    {
                        return displayValue;
                    }
                }
                return actuator.Name;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
