namespace DorneBex.Mvvm;

/// <summary>
/// A message describing the visual state of the View. Produced by a ViewHost while a ViewModel changed.
/// </summary>
public interface IScreenChangeMessage
{
	/// <summary>
	/// Determine whether the ViewModel has been hidden.
	/// </summary>
	bool HasBeenHidden { get; }

	/// <summary>
	/// Determine whether the ViewModel has been shown.
	/// </summary>
	bool HasBeenShown { get; }

	/// <summary>
	/// Determine whether the ViewModel is being reshown.
	/// </summary>
	bool IsReshow { get; }

	/// <summary>
	/// Determine whether the ViewModel is being shown.
	/// </summary>
	bool IsShowing { get; }

	/// <summary>
	/// Determine if the ScreenChangeMessage is flagged to be hiding once shown.
	/// </summary>
	bool IsHideRequested { get; }

	/// <summary>
	/// The type of screen request made.
	/// </summary>
	ScreenRequestType Type { get; set; }

	/// <summary>
	/// The View that produced this message.
	/// </summary>
	ViewContext ViewContext { get; set; }

	/// <summary>
	/// Show the View being displayed.
	/// </summary>
	/// <returns></returns>
	Task Show();

	/// <summary>
	/// Hide the View being displayed or hidden.
	/// </summary>
	event EventHandler<AsyncEventArgs> Hidden;

	/// <summary>
	/// Hide the View being displayed.
	/// </summary>
	/// <returns></returns>
	Task Hide();

	/// <summary>
	/// Occurs once the ViewModel is being shown.
	/// </summary>
	event EventHandler<EventArgs> IsShowingChanged;

	/// <summary>
	/// Show the View being displayed.
	/// </summary>
	event EventHandler<AsyncEventArgs> Showing;
}
