/*
 * Converts property values to text for a chosen unit system and parses text back into values.
 */
namespace ELBELIA.Devices.DeviceProperties;

public interface IDevicePropertyValueFormatter
{
    string GetValueAsString(object? value, Units unit);

    object? GetValueFromString(string value);
}
