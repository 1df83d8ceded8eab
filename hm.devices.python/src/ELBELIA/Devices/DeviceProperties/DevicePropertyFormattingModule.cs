/*
 * Script-facing wrappers that turn device property values and unit enums into display strings.
 * Each call goes straight to DevicePropertyFormatter. The *_from_property variants read the
 * property's DevicePropertyUnits and reuse the units-only overloads.
 */
using ELBELIA.Devices;

namespace ELBELIA.Devices.DeviceProperties;

public static class DevicePropertyFormattingModule
{
    public static string display_value_from_property(IDeviceProperty property)
    {
        return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(property);
    }

    /// <summary>
    /// Converts a value passed in by the caller, giving the property alongside it, instead of using
    /// the one-argument overload.
    /// </summary>
    public static string display_value_from_value(IDeviceProperty property, object value)
    {
        return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
            property,
            value);
    }

    public static string long_units(DevicePropertyUnits propertyUnits)
    {
        return DevicePropertyFormatter.ConvertToDisplayUnitsLong(propertyUnits);
    }

    /// <summary>
    /// Reuses long_units, so both paths give the same text for the same units.
    /// </summary>
    public static string long_units_from_property(IDeviceProperty property)
    {
        return long_units(property.DevicePropertyUnits);
    }

    public static string short_units(DevicePropertyUnits propertyUnits)
    {
        return DevicePropertyFormatter.ConvertToDisplayUnitsShort(propertyUnits);
    }

    public static string short_units_from_property(IDeviceProperty property)
    {
        return short_units(property.DevicePropertyUnits);
    }
}
