using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.Actuators;

/// <summary>
/// Define's the behavior of a device that controls a grain gate.  Signal will reset the pending member.
/// </summary>
public interface IGateActuator : IActuator
{
	/// <summary>
	/// Raised when the close limit switch has changed
	/// </summary>
	event EventHandler CloseLimitSwitchChanged;

	/// <summary>
	/// Raised when the limit switch's timer elapsed.
	/// </summary>
	event EventHandler<LimitSwitchTimedOutEventArgs> LimitSwitchTimedOut;

	/// <summary>
	/// Raised when the open limit switch has changed
	/// </summary>
	event EventHandler OpenLimitSwitchChanged;

	/// <summary>
	/// Gets the absolute Actuator Number of this device.  This is a container-specific defined aggregated number e.g. 1-4 ( a value agnostic to the Module number).
	/// </summary>
	int AbsoluteActuatorNumber { get; }

	/// <summary>
	/// Gets whether the close limit switch is currently active
	/// </summary>
	bool CloseLimitSwitchActive { get; }

	/// <summary>
	/// Gets the close transition time in milli-seconds
	/// </summary>
	int CloseTransitionTime { get; }

	/// <summary>
	/// Gets the the gate cycle time in milli-seconds
	/// </summary>
	int CycleTime { get; }

	/// <summary>
	/// Gets or sets whether the gate is a uni-polar gate (requiring a connection between the control and the positive of the motor)
	/// </summary>
	bool IsUnipolar { get; set; }

	/// <summary>
	/// Gets whether a limit switch is on close
	/// </summary>
	bool LimitSwitchOnClose { get; }

	/// <summary>
	/// Gets whether a limit switch is on open
	/// </summary>
	bool LimitSwitchOnOpen { get; }

	/// <summary>
	/// Gets the module number of this device.  This is a container-specific defined number.
	/// </summary>
	int ModuleNumber { get; }

	/// <summary>
	/// Gets whether the open limit switch is currently active
	/// </summary>
	bool OpenLimitSwitchActive { get; }

	/// <summary>
	/// Gets the open state time in milli-seconds
	/// </summary>
	int OpenStateTime { get; }

	/// <summary>
	/// Gets the open transition time in milli-seconds
	/// </summary>
	int OpenTransitionTime { get; }

	/// <summary>
	/// Gets the relative Module Actuator Number (e.g. unit X has 1-2, unit Y has 1-2) of the device.
	/// </summary>
	int RelativeModuleActuatorNumber { get; }

	/// <summary>
	/// Asynchronously requests the module "pulse" the motor in a (drive then hold) in order to overcome belt slippage
	/// </summary>
	/// <param name="drive">Nominal time in ms</param>
	/// <param name="end">Hold time in ms</param>
	/// <param name="transitionTime">Time in ms</param>
	Task Pulse(int drive, int end, int transitionTime);
}
