using System;

namespace ELBELIA.Devices;

/// <summary>
/// Provides functionality that is used to create the modules associated with a device.
/// </summary>
public interface IDeviceModule : IAsyncDisposable, IComponentContainer
{
	/// <summary>
	/// Gets whether the device module is enabled.
	/// </summary>
	bool IsEnabled { get; }

	/// <summary>
	/// Gets the device module name.
	/// </summary>
	string ModuleName { get; }
}
