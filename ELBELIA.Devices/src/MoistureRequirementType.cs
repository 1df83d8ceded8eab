namespace ELBELIA.Devices;

/// <summary>
/// Represents Moisture Requirement Type
/// </summary>
public enum MoistureRequirementType
{
	/// <summary>
	/// Indicates moisture is a required data
	/// </summary>
	Required,

	/// <summary>
	/// Indicates moisture is an optional data
	/// </summary>
	Optional,

	/// <summary>
	/// Indicates moisture is not data
	/// </summary>
	None,
}
