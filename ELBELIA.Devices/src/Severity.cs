namespace ELBELIA.Devices;

/// <summary>
/// Represents the severities of device issues
/// </summary>
public enum Severity
{
	/// <summary>
	/// Indicates a warning - no action must be taken
	/// </summary>
	Warning,

	/// <summary>
	/// Indicates the operation caused a fatal error 
	/// </summary>
	Error,

	/// <summary>
	/// Indicates an information-only notification (no error) - currently only in MapDevice
	/// </summary>
	Informational,
}
