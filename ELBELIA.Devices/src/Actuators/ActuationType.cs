namespace ELBELIA.Devices.Actuators;

/// <summary>
/// Represents an Actuatation Type
/// </summary>
public enum ActuationType
{
	/// <summary>
	/// Indicates the actuator mechanism will open.
	/// </summary>
	Open,

	/// <summary>
	/// Indicates the actuator mechanism will close
	/// </summary>
	Close,

	/// <summary>
	/// Indicates the actuator mechanism is unknown.
	/// </summary>
	Unknown,
}
