/*
 * Two sync modes for device properties: one-way or two-way.
 */
namespace ELBELIA.Devices.DeviceProperties;

public enum DevicePropertySyncMode
{
    OneWay,
    TwoWay
}
