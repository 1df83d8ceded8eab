using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Describes behavior for devices which support the Tare function
/// </summary>
public interface ITarableDevice
{
	/// <summary>
	/// Gets whether a tare operation is currently in progress
	/// </summary>
	bool IsTareInProgress { get; }

	/// <summary>
	/// Raised when the value of IsTareInProgress has changed
	/// </summary>
	event EventHandler IsTareInProgressChanged;

	/// <summary>
	/// Gets or sets if tare will not be performed and a <see cref="TareWarning"/> event will be raised should a tare warning occur
	/// </summary>
	bool HaltOnTareWarning { get; set; }

	/// <summary>
	/// Asynchronously optionally queues, then performs the tare operation
	/// </summary>
	Task Tare();

	/// <summary>
	/// Raised when the tare command has completed
	/// </summary>
	event EventHandler<AsyncEventArgs> Tared;

	/// <summary>
	/// Raised when the tare operation raised a warning state (pattern test used to detect this)
	/// </summary>
	/// <remarks>
	/// This event is only raised when <see cref="HaltOnTareWarning"/> is true
	/// </remarks>
	event EventHandler<TareWarningEventArgs> TareWarning;
}
