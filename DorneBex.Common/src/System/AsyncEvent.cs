using System.Runtime.ExceptionServices;

namespace System;

/// <summary>
/// Provides extensions for dispatching asynchronous events to N listeners.
/// </summary>
public static class AsyncEventExtensions
{
    /// <summary>
    /// Invokes multiple listeners and wait for completion of their asynchronous callbacks.
    /// </summary>
    /// <remarks>
    /// The method doesn't use any snapshot of the event handlers before execution.
    /// All event handlers are called synchronously. So long running event listeners
    /// may block a caller of this method.
    /// </remarks>
    /// <typeparam name="T">The type of the event arguments.</typeparam>
    /// <param name="event">The event.</param>
    /// <param name="sender">The object that signals the event.</param>
    /// <param name="eventArgs">The event data.</param>
    /// <returns>The task representing completion of all asynchronous event handlers.</returns>
    /// <exception cref="AggregateException">There is at least one event handler failed.</exception>
    public static async ValueTask<T> InvokeAsync<T>(this EventHandler<T>? @event, object sender, T eventArgs)
        where T : AsyncEventArgs
    {
        // With no subscribers, eventArgs is returned at once and nothing is awaited.
        if (@event is null)
            return eventArgs;
        ExceptionDispatchInfo? invokeError = null;
        try
        {
            // Subscribers run synchronously here. An exception is captured instead of thrown, so
            // async handlers already started are still awaited before it surfaces.
            @event(sender, eventArgs);
        }
        catch (Exception e)
        {
            invokeError = ExceptionDispatchInfo.Capture(e);
        }

        // If a synchronous call failed, the failure is reported only after WaitForHandlers
        // returns. It then comes out as an AggregateException.
        await AsyncEvent.WaitForHandlers(eventArgs, invokeError);
        return eventArgs;
    }

    /// <summary>
    /// Raises the specified event and awaits all event handlers registered for this event.
    /// </summary>
    /// <param name="event">The event to raise.</param>
    /// <param name="sender">The object that throws the event.</param>
    /// <param name="eventArgs">The event data. If <see langword="null"/> then a new <see cref="AsyncEventArgs"/> is passed automatically.</param>
    /// <returns><paramref name="eventArgs"/>.</returns>
    public static async ValueTask<AsyncEventArgs> InvokeAsync(this EventHandler<AsyncEventArgs>? @event, object sender, AsyncEventArgs? eventArgs = null)
    {
        // A fresh AsyncEventArgs is created when none is given, so handlers and callers always
        // share one non-null instance to wait on.
        eventArgs ??= new AsyncEventArgs();

        if (@event is null)
            return eventArgs;
        ExceptionDispatchInfo? invokeError = null;
        try
        {
            // Same ordering as the generic overload: capture the synchronous failure, then wait
            // for async handlers.
            @event(sender, eventArgs);
        }
        catch (Exception e)
        {
            invokeError = ExceptionDispatchInfo.Capture(e);
        }

        await AsyncEvent.WaitForHandlers(eventArgs, invokeError);
        return eventArgs;
    }

    /// <summary>
    /// Raises the specified event and awaits all event handlers registered for this event.
    /// </summary>
    /// <param name="event">The event to raise.</param>
    /// <param name="sender">The object that throws the event.</param>
    /// <param name="eventArgs">The event data. If <see langword="null"/> then a new <see cref="AsyncEventArgs"/> is passed automatically.</param>
    /// <returns><paramref name="eventArgs"/>.</returns>
    public static async ValueTask<AsyncEventArgs> InvokeAsync(this EventHandler? @event, object sender, AsyncEventArgs? eventArgs = null)
    {
        eventArgs ??= new AsyncEventArgs();

        if (@event is null)
            return eventArgs;
        ExceptionDispatchInfo? invokeError = null;
        try
        {
            // The plain EventHandler receives AsyncEventArgs as EventArgs. Handlers must cast it
            // back to register their asynchronous work.
            @event(sender, eventArgs);
        }
        catch (Exception e)
        {
            invokeError = ExceptionDispatchInfo.Capture(e);
        }

        await AsyncEvent.WaitForHandlers(eventArgs, invokeError);
        return eventArgs;
    }
}

/// <summary>
/// Provides extensions for dispatching asynchronous events to N listeners.
/// </summary>
public static class AsyncEvent
{
    /// <summary>
    /// Invokes multiple listeners and wait for completion of their asynchronous callbacks.
    /// </summary>
    /// <remarks>
    /// The method doesn't use any snapshot of the event handlers before execution.
    /// All event handlers are called synchronously. So long running event listeners
    /// may block a caller of this method.
    /// </remarks>
    /// <typeparam name="T">The type of the event arguments.</typeparam>
    /// <param name="eventArgs">The event data.</param>
    /// <param name="invoker">The delegate.</param>
    /// <returns>The task representing completion of all asynchronous event handlers.</returns>
    /// <exception cref="AggregateException">There is at least one event handler failed.</exception>
    public static ValueTask Invoke<T>(T eventArgs, Action<T> invoker)
        where T : AsyncEventArgs
    {
        // Both arguments are checked before the invoker runs, so a null throws directly and is
        // never wrapped in an AggregateException.
        if (eventArgs is null)
            throw new ArgumentNullException(nameof(eventArgs));

        if (invoker is null)
            throw new ArgumentNullException(nameof(invoker));
        ExceptionDispatchInfo? invokeError = null;
        try
        {
            invoker(eventArgs);
        }
        catch (Exception e)
        {
            invokeError = ExceptionDispatchInfo.Capture(e);
        }

        // Returned without awaiting here. The captured error is handled by WaitForHandlers.
        return WaitForHandlers(eventArgs, invokeError);
    }

    /// <summary>
    /// Waits for completion of async void event handlers.
    /// </summary>
    /// <typeparam name="T">The type of the event arguments.</typeparam>
    /// <param name="eventArgs">The event data.</param>
    /// <returns>The task representing completion of all handlers.</returns>
    /// <exception cref="AggregateException">At least one async event handler is faulted.</exception>
    public static ValueTask WaitForHandlers<T>(T eventArgs)
        where T : AsyncEventArgs => WaitForHandlers<T>(eventArgs, null);

    internal static async ValueTask WaitForHandlers<T>(T eventArgs, ExceptionDispatchInfo? invokeError)
        where T : AsyncEventArgs
    {
        // With no synchronous error, handler failures come straight from eventArgs.WaitForHandlers
        // without extra wrapping.
        if (invokeError is null)
            await eventArgs.WaitForHandlers().ConfigureAwait(false);
        else
            try
            {
                // Awaits the handlers first, then throws the stored error inside the same try.
                // Either path ends in the catch, so a synchronous failure always surfaces as an
                // AggregateException alongside the caught exception.
                await eventArgs.WaitForHandlers().ConfigureAwait(false);
                invokeError.Throw();
            }
            catch (Exception e)
            {
                throw new AggregateException(invokeError.SourceException, e);
            }
    }
}
