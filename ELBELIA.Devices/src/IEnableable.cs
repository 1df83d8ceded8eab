using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Interface specifying the operations and features required for something to be enableable
/// </summary>
public interface IEnableable
{
	/// <summary>
	/// Raises when the attachable device has been disabled
	/// </summary>
	event EventHandler<DisabledEventArgs> Disabled;

	/// <summary>
	/// Raised when device is in the process of being disabled
	/// </summary>
	/// <remarks>
	/// This is a cancelable event
	/// </remarks>
	event EventHandler<System.AsyncCancelEventArgs> Disabling;

	/// <summary>
	/// Raised when the attachable device has been enabled
	/// </summary>
	event EventHandler<EnabledEventArgs> Enabled;

	/// <summary>
	/// Raised when the device is in the process of being enabled
	/// </summary>
	event EventHandler<System.AsyncCancelEventArgs> Enabling;

	/// <summary>
	/// Gets whether this device instance is enabled
	/// </summary>
	bool IsEnabled { get; }

	/// <summary>
	/// Disables the attachable device
	/// </summary>
	Task Disable();

	/// <summary>
	/// Disables the attachment device, optionally raising <see cref="Disabled"/> events
	/// </summary>
	Task Disable(bool raiseDisableEvents);

	/// <summary>
	/// Enable the attachable device.
	/// </summary>
	Task Enable();
}
