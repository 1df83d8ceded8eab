using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DorneBex.Mvvm;

/// <summary>
/// An abstraction for objects that own visual presentation of screens in the UI.
/// </summary>
public interface IViewNavigation
{
	/// <summary>
	/// The visible screen.
	/// </summary>
	ScreenChangeMessage? CurrentScreen { get; }

	/// <summary>
	/// Determine if the view navigation is currently navigating back to the home/root screen.
	/// </summary>
	bool IsNavigatingHome { get; }

	/// <summary>
	/// The command used to navigate back to the prior ViewHost or none of We are nested.
	/// </summary>
	ICommand NavigateBackCommand { get; }

	/// <summary>
	/// View stack for the current level of nesting.
	/// </summary>
	IReadOnlyList<ScreenChangeMessage> Stack { get; }

	/// <summary>
	/// Determine if the ViewHost can navigate backwards.
	/// </summary>
	/// <returns></returns>
	bool CanNavigateBack();

	/// <summary>
	/// Hide the currently visible screen.
	/// </summary>
	/// <param name="request"></param>
	/// <returns></returns>
	Task HideView(ScreenRequest request);

	/// <summary>
	/// Close down each viewhost so it can navigate to the home screen.
	/// </summary>
	/// <returns></returns>
	Task<bool> NavigateHome();

	/// <summary>
	/// Event raised when the visible screen has been changed.
	/// </summary>
	event EventHandler ScreenChanged;

	/// <summary>
	/// Display a screen.
	/// </summary>
	/// <param name="request"></param>
	/// <returns></returns>
	Task ShowView(ScreenRequest request);
}
