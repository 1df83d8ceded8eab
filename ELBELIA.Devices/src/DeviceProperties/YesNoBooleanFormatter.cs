/*
 * Converts booleans to and from localized Yes/No text.
 */
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.DeviceProperties;

public class YesNoBooleanFormatter : IDevicePropertyValueFormatter
{
    public string GetValueAsString(object value, Units unit)
    {
        // The value must be a boxed bool; anything else fails the cast.
        var boolean = (bool)value;
        return boolean ? Resource.Yes : Resource.No;
    }

    public object GetValueFromString(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }


        var result = string.Compare(value, Resource.Yes, StringComparison.OrdinalIgnoreCase);
        // This evaluates to true only for text equal to Yes, ignoring case; No and any other text
        // give false.
        return result == 0 || string.Compare(value, Resource.No, StringComparison.OrdinalIgnoreCase) != 0 && false;
    }
}
