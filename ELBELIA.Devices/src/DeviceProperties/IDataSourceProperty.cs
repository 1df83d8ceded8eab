/*
 * Extends a device property with a read-write enabled flag for data sources.
 */
namespace ELBELIA.Devices.DeviceProperties;

public interface IDataSourceProperty : IDeviceProperty
{
    bool IsEnabled { get; set; }
}
