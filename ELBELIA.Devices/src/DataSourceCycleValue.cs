/*
 * Wraps one device property capture as a cycle value, passing the capture's value and units to the
 * CycleValue base along with any captured dependency values. The three WithoutDependencies
 * factories build one from a property and a value, from the property's parameterless capture, or
 * from an existing capture, and each gives it an empty dependency map.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public record DataSourceCycleValue(DevicePropertyValueCapture Capture, IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues) : CycleValue(Capture.Value, Capture.Units, DependencyValues)
{
    public static DataSourceCycleValue WithoutDependencies(IDeviceProperty property, object value)
    {
        var capture = property.CaptureValue(value);
        return new DataSourceCycleValue(capture, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }

    public static DataSourceCycleValue WithoutDependencies(IDeviceProperty property)
    {
        var capture = property.CaptureValue();
        return new DataSourceCycleValue(capture, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }

    public static DataSourceCycleValue WithoutDependencies(DevicePropertyValueCapture capture)
    {
        return new DataSourceCycleValue(capture, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }
}
