/*
 * Extension methods on Application that run an action through its dispatcher's Safe helpers,
 * passing the priority along where one is given. When the application is null, each method instead
 * runs the action at once on the calling thread. In that case the value and task forms return
 * whatever the action returns.
 */
using DorneBex.Wpf;

namespace System.Windows;

public static class ApplicationExtensions
{
	public static void BeginInvokeOnUI(this Application application, Action action)
	{
		// A null application falls back to a direct synchronous call instead of touching any
		// dispatcher.
		if (application == null) { action(); return; }

		application.Dispatcher.SafeBeginInvoke(action);
	}

	public static void BeginInvokeOnUI(this Application application, Action action, System.Windows.Threading.DispatcherPriority priority)
	{
		if (application == null) { action(); return; }

		application.Dispatcher.SafeBeginInvoke(action, priority);
	}

	public static void InvokeOnUI(this Application application, Action action)
	{
		if (application == null) { action(); return; }

		application.Dispatcher.SafeInvoke(action);
	}

	public static void InvokeOnUI(this Application application, Action action, System.Windows.Threading.DispatcherPriority priority)
	{
		if (application == null) { action(); return; }

		application.Dispatcher.SafeInvoke(action, priority);
	}

	public static Task<T> InvokeOnUI<T>(this Application application, Func<Task<T>> action)
	{
		if (application != null) { return application.Dispatcher.SafeInvokeAsync(action); }

		return action();
	}

	public static Task InvokeOnUI(this Application application, Func<Task> action)
	{
		if (application != null) { return application.Dispatcher.SafeInvokeAsync(action); }

		return action();
	}

	public static T InvokeOnUI<T>(this Application application, Func<T> action)
	{
		if (application != null) { return application.Dispatcher.SafeInvoke(action); }

		return action();
	}
}
