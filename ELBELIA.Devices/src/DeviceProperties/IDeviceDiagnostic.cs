/*
 * Diagnostic property contract that adds a read-write integer PollThrottle to the base device
 * property.
 */
using System.Diagnostics.CodeAnalysis;

namespace ELBELIA.Devices.DeviceProperties;

public interface IDeviceDiagnostic : IDeviceProperty
{
    int PollThrottle { get; set; }
}
