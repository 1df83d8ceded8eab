using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Devices.Actuators;

/// <summary>
/// Defines an actuator.
/// </summary>
public interface IActuator
{
	/// <summary>
	/// Gets a list of categories associated with the actuator.
	/// </summary>
	IReadOnlyList<string> Categories { get; }

	/// <summary>
	/// Gets a value indicating if a request to close this actuator is pending.
	/// </summary>
	bool ClosePending { get; }

	/// <summary>
	/// Gets a name associated with a command to close this actuator.
	/// </summary>
	string CloseVerb { get; }

	/// <summary>
	/// Gets a value indicating whether this actuator is closed.
	/// </summary>
	bool IsClosed { get; }

	/// <summary>
	/// Gets a value indicating whether this actuator is open.
	/// </summary>
	bool IsOpen { get; }

	/// <summary>
	/// Gets the name of this device.
	/// </summary>
	string Name { get; }

	/// <summary>
	/// Gets a value indicating whether a request to open this actuator is pending.
	/// </summary>
	bool OpenPending { get; }

	/// <summary>
	/// Gets a name associated with a command to open this actuator.
	/// </summary>
	string OpenVerb { get; }

	/// <summary>
	/// Gets the state of this actuator.
	/// </summary>
	ActuatorState State { get; }

	/// <summary>
	/// Closes the actuator.
	/// </summary>
	/// <remarks>
	/// This initiates the close action but is not blocking
	/// </remarks>
	Task Close();

	/// <summary>
	/// Instructs the actuator to cycle.
	/// </summary>
	Task Cycle();

	/// <summary>
	/// Opens the actuator (and resets the actuator's state).
	/// </summary>
	/// <remarks>
	/// This initiates the open action but is not blocking
	/// </remarks>
	Task Open();

	/// <summary>
	/// Resets the pending flags
	/// </summary>
	void ResetPending();

	/// <summary>
	/// Raised when the actuator's state has changed.
	/// </summary>
	event EventHandler<ActuatorStateChangedEventArgs> StateChanged;
}
