using System;

namespace ELBELIA.Devices;

/// <summary>
/// A DeviceChange notifier class polls system resources to establish whether a device (e.g. USB) has changed status
/// (appeared, disappeared) to allow for host OS Device change events meeting OS guidelines.  This interface is
/// a generalization allowing home-grown poll operations to implement a standard interface
/// </summary>
public interface IDeviceChangeNotifier
{
	/// <summary>
	/// Raised when the device notifier has changed the state of something
	/// </summary>
	event EventHandler<DeviceChangedEventArgs> DeviceChanged;
}
