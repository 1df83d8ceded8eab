namespace ELBELIA.Devices.Actuators;

/// <summary>
/// Represents the state of an Actuator device
/// </summary>
public enum ActuatorState
{
	/// <summary>
	/// Indicates the Actuator state is unknown.
	/// </summary>
	Unknown,

	/// <summary>
	/// Indicates the Actuator state is open.
	/// </summary>
	Open,

	/// <summary>
	/// Indicates the Actuator state is closed.
	/// </summary>
	Closed
}
