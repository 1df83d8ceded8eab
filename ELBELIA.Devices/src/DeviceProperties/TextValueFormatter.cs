/*
 * Passes text through unchanged in both directions and shows non-string values with
 * Convert.ToString, so null shows as an empty string.
 */
namespace ELBELIA.Devices.DeviceProperties;

public class TextValueFormatter : IDevicePropertyValueFormatter
{
    public object GetValueFromString(string value)
    {
        return value;
    }

    public string GetValueAsString(object value, Units units)
    {
        return value is not string str ? Convert.ToString(value) : str;
    }
}
