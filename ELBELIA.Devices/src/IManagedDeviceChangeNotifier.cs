using System;

namespace ELBELIA.Devices;

/// <summary>
/// A <see cref="IDeviceChangeNotifier"/> interface which adds start/stop control
/// </summary>
public interface IManagedDeviceChangeNotifier : IDeviceChangeNotifier, IDisposable
{
	/// <summary>
	/// Starts the notifier checker operations
	/// </summary>
	void Start();

	/// <summary>
	/// Stops the notifier checker operations
	/// </summary>
	void Stop();
}
