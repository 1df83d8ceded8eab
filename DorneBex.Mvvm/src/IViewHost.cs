namespace DorneBex.Mvvm;

/// <summary>
/// Hosts a view that a user can interact with.
/// </summary>
public interface IViewHost : IViewNavigation
{
	/// <summary>
	/// Determine if this ViewHost has a View being displayed.
	/// </summary>
	bool HasView { get; }

	/// <summary>
	/// Determine if the notification is being displayed.
	/// </summary>
	bool IsNotificationVisible { get; }

	/// <summary>
	/// The number of items in the view stack being displayed.
	/// </summary>
	int ViewStackCount { get; }

	/// <summary>
	/// Event raised when this ViewHost is attempting to close down.
	/// </summary>
	event EventHandler Closing;

	/// <summary>
	/// Event raised when the title should be invalidated and checked for updates.
	/// </summary>
	event EventHandler InvalidateTitle;

	/// <summary>
	/// Something is requesting that this ViewHost close down.
	/// </summary>
	void NotifyClosing();

	/// <summary>
	/// Trigger the invalidate title event.
	/// </summary>
	void RaiseInvalidateTitle();

	/// <summary>
	/// Register a View for a ViewModel.
	/// </summary>
	/// <typeparam name="TViewModel"></typeparam>
	/// <typeparam name="TView"></typeparam>
	void Register<TViewModel, TView>() where TViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase where TView : IView;

	/// <summary>
	/// Get the title for the current View.
	/// </summary>
	/// <param name="title"></param>
	/// <returns></returns>
	bool TryGetViewTitle(out string title);
}
