/*
 * Converts between booleans and localized Enabled/Disabled text, and also accepts Yes/No and
 * true/false when reading.
 */
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.DeviceProperties;

public class EnableDisableBooleanFormatter : IDevicePropertyValueFormatter
{
    public string GetValueAsString(object value, Units unit)
    {
        // Strings are parsed first, so "yes" is shown as the Enabled text; a value that is neither
        // a string nor a bool, null included, throws.
        if (value is string s)
        {
            value = GetValueFromString(s);
        }

        if (value is bool b)
        {
            return b
                ? Resource.Enabled
                : Resource.Disabled;
        }

        throw new InvalidOperationException($"Cannot convert type {value?.GetType().Name} to boolean");
    }

    public object GetValueFromString(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (string.Compare(value, Resource.Enabled, StringComparison.OrdinalIgnoreCase) == 0)
        {
            return true;
        }

        if (string.Compare(value, Resource.Disabled, StringComparison.OrdinalIgnoreCase) == 0)
        {
            return false;
        }

        if (string.Compare(value, Resource.Yes, StringComparison.OrdinalIgnoreCase) == 0)
        {
            return true;
        }

        if (string.Compare(value, Resource.No, StringComparison.OrdinalIgnoreCase) == 0)
        {
            return false;
        }

        // Anything unmatched goes to Convert.ToBoolean, which accepts only true or false text,
        // ignoring case, and throws FormatException for anything else.
        return Convert.ToBoolean(value);
    }
}
