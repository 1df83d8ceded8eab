using System.Diagnostics.CodeAnalysis;

namespace AsyncAwaitBestPractices;

/// <summary>
/// Each overload raises the event first and only then asks the args for the handlers' work, so
/// handlers must register their pending work on the args while the event is being raised.
/// </summary>
public static class WeakEventManagerExtensions
{
	/// <summary>
	/// Raises the event and returns a <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.
	/// If no handlers are subscribed, the returned <see cref="ValueTask"/> will be completed.
	/// </summary>
	/// <returns>A <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.</returns>
	/// <exception cref="ArgumentException">An <see cref="EventHandler"/> type is not supported.</exception>
	public static ValueTask InvokeAsync(this WeakEventManager weakEventManager, object? sender, string eventName, AsyncEventArgs? args = null)
	{
		// A fresh args instance is created when none is given, because waiting needs an args
		// object that the handlers can register with.
		args ??= new AsyncEventArgs();
		weakEventManager.RaiseEvent(sender, args, eventName);
		// The returned task finishes only once every handler has completed its registered work, so
		// any await placed after it runs after all the handlers.
		return AsyncEvent.WaitForHandlers(args);
	}
	/// <summary>
	/// Raises the event and returns a <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.
	/// If no handlers are subscribed, the returned <see cref="ValueTask"/> will be completed.
	/// </summary>
	/// <returns>A <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.</returns>
	/// <exception cref="ArgumentException">An <see cref="EventHandler"/> type is not supported.</exception>
	public static ValueTask InvokeAsync<T>(this WeakEventManager weakEventManager, object? sender, string eventName, T args)
		where T : AsyncEventArgs
	{
		// The caller's args instance is passed through unchanged, so handlers see its data and the
		// same instance is awaited.
		weakEventManager.RaiseEvent(sender, args, eventName);
		return AsyncEvent.WaitForHandlers(args);
	}
	/// <summary>
	/// Raises the event and returns a <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.
	/// If no handlers are subscribed, the returned <see cref="ValueTask"/> will be completed.
	/// </summary>
	/// <returns>A <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.</returns>
	/// <exception cref="ArgumentException">An <see cref="EventHandler"/> type is not supported.</exception>
	public static ValueTask InvokeAsync(this WeakEventManager<AsyncEventArgs> weakEventManager, object? sender, string eventName, AsyncEventArgs? args = null)
	{
		args ??= new AsyncEventArgs();
		weakEventManager.RaiseEvent(sender, args, eventName);
		return AsyncEvent.WaitForHandlers(args);
	}
	/// <summary>
	/// Raises the event and returns a <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.
	/// If no handlers are subscribed, the returned <see cref="ValueTask"/> will be completed.
	/// </summary>
	/// <returns>A <see cref="ValueTask"/> that can be awaited to ensure all handlers have completed execution.</returns>
	/// <exception cref="ArgumentException">An <see cref="EventHandler"/> type is not supported.</exception>
	public static ValueTask InvokeAsync<T>(this WeakEventManager<T> weakEventManager, object? sender, string eventName, T args)
		where T : AsyncEventArgs
	{
		// The manager is typed to T, so the handlers receive the caller's args without a cast.
		weakEventManager.RaiseEvent(sender, args, eventName);
		return AsyncEvent.WaitForHandlers(args);
	}
}
