namespace ELBELIA.Alta.Views;

/// <summary>
/// An interface for an editor that supports focus changing operations.
/// </summary>
public interface IFocusableEditor
{
	/// <summary>
	/// Gets whether this can currently focus.
	/// </summary>
	bool Focus();

	/// <summary>
	/// Moves to the left of the editor.
	/// </summary>
	bool MoveLeft();

	/// <summary>
	/// Moves to the right of the editor.
	/// </summary>
	bool MoveRight();

	/// <summary>
	/// Raised when the editor receives focus.
	/// </summary>
	event EventHandler? GotFocus;

	/// <summary>
	/// Raised when the editor loses focus.
	/// </summary>
	event EventHandler? LostFocus;
}
