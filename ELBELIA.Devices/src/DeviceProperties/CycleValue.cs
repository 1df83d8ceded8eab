/*
 * Record holding a value, its units and the captured values of the properties it depends on.
 */
#nullable enable

using System.Collections.Generic;
using System.Collections.Immutable;

namespace ELBELIA.Devices.DeviceProperties;

public record CycleValue(object? Value, DevicePropertyUnits Units, IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
{
    /// <summary>
    /// Supplies a shared empty immutable map rather than null.
    /// </summary>
    public static CycleValue WithoutDependencies(object? value, DevicePropertyUnits units) => new(value, units, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
}
