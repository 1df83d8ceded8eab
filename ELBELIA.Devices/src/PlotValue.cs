/*
 * Carries a plotted value with its units and the captured values of the device properties it
 * depends on.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices
{
    public record PlotValue(
        object Value,
        DevicePropertyUnits Units,
        IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
    {
        /// <summary>
        /// Gives DependencyValues the shared empty immutable dictionary, so values built this way
        /// have an empty map rather than null.
        /// </summary>
        public static PlotValue WithoutDependencies(
            object value,
            DevicePropertyUnits units) => new(
                value, units, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }
}
