using DorneBex.Mvvm.ViewModel;
using System.ComponentModel;

namespace DorneBex.Mvvm;

/// <summary>
/// Handles appearing/disappearing events. Also exposes the ViewModel, and handles title changes.
/// </summary>
public interface IViewNavigationControl
{
	/// <summary>
	/// The ViewModel for this View.
	/// </summary>
	IViewModel? ViewModel { get; set; }

	/// <summary>
	/// To be called once a ViewModel has been appeared on screen.
	/// </summary>
	/// <param name="viewHost"></param>
	/// <param name="viewModel"></param>
	/// <returns></returns>
	Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow);

	/// <summary>
	/// To be called before a ViewModel is about to appear.
	/// </summary>
	/// <param name="viewHost"></param>
	/// <param name="viewModel"></param>
	/// <returns></returns>
	Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow);

	/// <summary>
	/// To be called once a ViewModel has been dismissed.
	/// </summary>
	/// <param name="viewHost"></param>
	/// <returns></returns>
	Task OnDisappeared(IViewNavigation viewHost);

	/// <summary>
	/// To be called before a ViewModel is about to dismiss.
	/// </summary>
	/// <param name="viewNavigation"></param>
	/// <param name="viewModel"></param>
	/// <returns></returns>
	Task OnDisappearing(IViewNavigation viewNavigation, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs);
}
