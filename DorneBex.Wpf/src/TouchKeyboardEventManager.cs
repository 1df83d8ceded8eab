using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Windows.UI.ViewManagement;

namespace DorneBex.Wpf;

/// <summary>
/// Tells a window when the Windows touch keyboard (its input pane) shows or hides, with the part of
/// the window the keyboard covers, in the window's own units.
/// </summary>
public static class TouchKeyboardEventManager
{
	public static void AddHandlers(Window window, TouchKeyboardVisibilityHandler showingHandler, TouchKeyboardVisibilityHandler hidingHandler)
	{
		var handle = new WindowInteropHelper(window).EnsureHandle();
		var inputPane = InputPaneInterop.GetForWindow(handle);

		// The input pane raises its events off the UI thread; the handlers run on the window's.
		inputPane.Showing += (_, args) =>
			window.Dispatcher.InvokeAsync(() => showingHandler(window, GetOccludedPart(window, args.OccludedRect)));
		inputPane.Hiding += (_, args) =>
			window.Dispatcher.InvokeAsync(() => hidingHandler(window, GetOccludedPart(window, args.OccludedRect)));
	}

	/// <summary>
	/// The keyboard's screen rectangle (device-independent units) clipped to the window; a zero rect
	/// when they don't overlap.
	/// </summary>
	private static Rect GetOccludedPart(Window window, global::Windows.Foundation.Rect occluded)
	{
		if (!window.IsLoaded || PresentationSource.FromVisual(window) is null)
		{
			return new Rect();
		}

		var dpi = VisualTreeHelper.GetDpi(window);
		var origin = window.PointToScreen(new Point(0, 0));
		var windowRect = new Rect(origin.X / dpi.DpiScaleX, origin.Y / dpi.DpiScaleY, window.ActualWidth, window.ActualHeight);
		var keyboardRect = new Rect(occluded.X, occluded.Y, occluded.Width, occluded.Height);
		keyboardRect.Intersect(windowRect);

		return keyboardRect.IsEmpty
			? new Rect()
			: new Rect(keyboardRect.X - windowRect.X, keyboardRect.Y - windowRect.Y, keyboardRect.Width, keyboardRect.Height);
	}
}
