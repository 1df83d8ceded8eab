using DorneBex.Mvvm.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DorneBex.Mvvm;

/// <summary>
/// A view that can be hosted by a ViewHost.
/// </summary>
public interface IScreenViewModel : IViewModel
{
	#region Properties

	/// <summary>
	/// The ScreenChangeMessage containing the data for a ViewModel.
	/// </summary>
	IScreenChangeMessage Message { get; }

	#endregion Properties

	#region Methods

	/// <summary>
	/// This reports whether the screen allows back navigation at the moment.
	/// </summary>
	bool CanNavigateBack();

	/// <summary>
	/// Called after the ViewModel has appeared.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnAppeared(IScreenChangeMessage message);

	/// <summary>
	/// Called before the ViewModel is about to appear.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnAppearing(IScreenChangeMessage message);

	/// <summary>
	/// This handles a back navigation request described by the arguments given.
	/// </summary>
	Task OnNavigateBack(BackNavigationArgs args);

	/// <summary>
	/// Called after the ViewModel has been disappeared.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnDisappeared(IScreenChangeMessage message);

	/// <summary>
	/// Called before the ViewModel is about to be disappeared.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnDisappearing(IScreenChangeMessage message, CancelEventArgs cancelArgs);

	/// <summary>
	/// Handle a parameters for the current Screen.
	/// </summary>
	/// <param name="parameters"></param>
	void HandleQueryParameters(NameValueCollection parameters);

	#endregion Methods
}

/// <summary>
/// This narrows Message and the lifecycle callbacks to a specific message type. It hides the
/// non-generic Message, so an implementer has to provide both.
/// </summary>
public interface IScreenViewModel<T> : IScreenViewModel
	where T : IScreenChangeMessage
{
	/// <summary>
	/// The generic view change message
	/// </summary>
	new T Message { get; }

	/// <summary>
	/// Called after the ViewModel has appeared.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnAppeared(T message);

	/// <summary>
	/// Called before the ViewModel is about to appear.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnAppearing(T message);

	/// <summary>
	/// Called after the ViewModel has disappeared.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnDisappeared(T message);

	/// <summary>
	/// Called before the ViewModel is about to disappear.
	/// </summary>
	/// <param name="message"></param>
	/// <returns></returns>
	Task OnDisappearing(T message, CancelEventArgs cancelArgs);
}

/// <summary>
/// This is a screen that supplies its own title.
/// </summary>
public interface ITitledScreenViewModel : IScreenViewModel
{
	/// <summary>
	/// This is the text shown as the screen's title.
	/// </summary>
	string Title { get; }
}
