/*
 * Named poller whose polling is enabled or disabled asynchronously, with a read-write integer
 * throttle.
 */
using System.Threading.Tasks;

namespace ELBELIA.Devices.DeviceProperties;

public interface IDevicePropertyPoller
{
    string Name { get; }
    bool PollingEnabled { get; }
    int Throttle { get; set; }
    Task Disable();

    Task Enable();
}
