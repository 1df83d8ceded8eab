/*
 * Cycle value holding a grain gage reading with its units, plus a settable flag recording whether
 * a minimum weight was met.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public record GrainGageCycleValue(double GrainGageValue, DevicePropertyUnits Units, IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues) : CycleValue(GrainGageValue, Units, DependencyValues)
{
    /// <summary>
    /// Record equality includes this property, so it counts when two values are compared.
    /// </summary>
    public bool? MinimumWeightSatisfied { get; set; }

    public static GrainGageCycleValue WithoutDependencies(double value, DevicePropertyUnits units)
    {
        return new GrainGageCycleValue(value, units, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }
}
