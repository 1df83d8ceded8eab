/*
 * Base for formatters that offer a list of choices; it adds conversions between values and ints
 * alongside the string conversions.
 */
namespace ELBELIA.Devices.DeviceProperties;

public abstract class PickListValueFormatter : IDevicePropertyValueFormatter
{
    public abstract IList<string> PickListValues { get; }
    public abstract string GetValueAsString(object value, Units unit);

    public abstract object GetValueFromString(string value);
    public abstract int? GetValueAsInt(object value);

    public abstract object GetValueFromInt(int value);
}
