/*
 * Writable device setting that also exposes raw and display forms of its value, a coerced flag,
 * grouping, and an asynchronous store call.
 */
using System.Threading.Tasks;

namespace ELBELIA.Devices.DeviceProperties;

public interface IDevicePropertySetting : IDeviceSetting, IDeviceProperty
{
    bool Coerced { get; }
    string? DisplayUnits { get; }
    string DisplayValue { get; }
    bool IsStored { get; set; }
    DevicePropertyGrouping PropertyGroup { get; }
    object? RawValue { get; }
    Task StorePropertyValue();
}
