/*
 * Shows and hides native views and dialogs for screen requests, exposing the current content and a
 * dispatcher for UI-thread calls.
 */
namespace DorneBex.Mvvm;

public interface IViewPresenter
{
	object? Content { get; }

	object? DialogContent { get; }

	object? NotificationContent { get; set; }

	Task HideDialog(ScreenRequest request);

	Task HideView(ScreenRequest request);

	Task ShowDialog(object? nativeView, ScreenRequest request);

	Task ShowView(object? nativeView, ScreenRequest request);

	IAsyncDispatcher Dispatcher { get; }
}
