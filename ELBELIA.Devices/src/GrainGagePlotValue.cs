/*
 * Plot value holding a grain gage reading with its units and captured dependency values;
 * WithoutDependencies builds one with an empty dependency map.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public record GrainGagePlotValue(double GrainGageValue, DevicePropertyUnits Units, IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues) : PlotValue(GrainGageValue, Units, DependencyValues)
{
    public static GrainGagePlotValue WithoutDependencies(double value, DevicePropertyUnits units)
    {
        return new GrainGagePlotValue(value, units, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }
}
