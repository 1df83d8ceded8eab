namespace DorneBex.Mvvm;

/// <summary>
/// Relative icon sizing.
/// </summary>
public enum ScaleSize
{
	/// <summary>
	/// Normal is 0, so an unset ScaleSize means Normal.
	/// </summary>
	Normal,
	ExtraSmall,
	Small,
	Large,
	ExtraLarge
}
