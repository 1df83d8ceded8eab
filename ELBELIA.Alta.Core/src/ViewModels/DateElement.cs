namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// An enumeration of the elements of a date.
/// </summary>
internal enum DateElement
{
	/// <summary>
	/// None means no date element is selected.
	/// </summary>
	None,
	Month,
	Day,
	Year
}
