namespace DorneBex.Mvvm;

/// <summary>
/// How a screen request is presented.
/// </summary>
public enum ScreenRequestType
{
	/// <summary>
	/// Screen is 0, so an unset request type is a full screen and not a dialog.
	/// </summary>
	Screen,
	Dialog,
	/// <summary>
	/// The first screen shown: the WPF view host drops any views left from before it.
	/// </summary>
	First,
}
