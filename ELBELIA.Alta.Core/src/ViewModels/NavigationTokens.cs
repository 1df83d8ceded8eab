namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// A static class that stores values used for navigation view model tokens.
/// </summary>
public static class NavigationTokens
{
	/// <summary>
	/// A navigation token used to navigate to the harvest definition custom screen.
	/// </summary>
	public const string HarvestViewModel = "harvest";

	/// <summary>
	/// A navigation token used to navigate back to the main quad view.
	/// </summary>
	public const string MainWindow = "default";

	/// <summary>
	/// A navigation token used to navigate to the note taking custom screen.
	/// </summary>
	public const string NoteTakingScreen = "notes";

	/// <summary>
	/// A navigation token used to navigate to the observation screen.
	/// </summary>
	public const string Observations = "observations";

	/// <summary>
	/// A navigation token used to navigate to the spatial data custom screen.
	/// </summary>
	public const string SpatialScreen = "spatial";
}
