/*
 * Converts boolean property values to and from text, ignoring the units argument.
 */
namespace ELBELIA.Devices.DeviceProperties
{
    public class BooleanValueFormatter : IDevicePropertyValueFormatter
    {
        public string GetValueAsString(object value, Units units)
        {
            // Any value other than a boxed bool fails this cast.
            return ((bool)value).ToString();
        }

        public object GetValueFromString(string value)
        {
            return bool.Parse(value);
        }
    }
}
