namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// An enumeration that represents values for <see cref="CalibrationViewModel.VisibleView"/>.
/// </summary>
public enum CalibrationVisibleView
{
	/// <summary>
	/// The view shown on the calibration screen.
	/// </summary>
	Loading,
	Calibration,
	Diagnostics,
	Error
}
