using ELBELIA.Devices.DeviceProperties;
using System.Collections.Generic;

namespace ELBELIA.Devices;

/// <summary>
/// Defines the behavior for objects that can provide associated measurement data for the host device
/// to be included when host device data retrieval is invoked.
/// </summary>
public interface IConstituentDataProvider
{
	/// <summary>
	/// Gets the device properties which should be considered constituent data for the host device
	/// </summary>
	IReadOnlyList<DeviceProperty> ConstituentDataSourceProperties { get; }
}
