namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// An enumeration of values that represent top-level "screens" of setup.
/// </summary>
public enum SetupScreens
{
	/// <summary>
	/// None means no top-level setup screen is shown.
	/// </summary>
	Devices,
	Preferences,
	Traits,
	About,
	None
}
