/*
 * Runs a delegate on a dispatcher's thread only when the caller is on another thread. A null
 * dispatcher, or a caller already on its thread, runs the delegate inline. Otherwise the work is
 * queued without waiting (BeginInvoke) or marshalled and awaited (Invoke, InvokeAsync).
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DorneBex.Wpf;

public static class DispatcherExtensions
{
    /// <summary>
    /// Inline paths run synchronously, so on the UI thread the action has finished before this
    /// returns. Only cross-thread calls are deferred.
    /// </summary>
    public static void SafeBeginInvoke(this Dispatcher dispatcher, Action action)
    {
        if (dispatcher == null)
        {
            action();
        }
        else if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(action);
        }
        else
        {
            action();
        }
    }
    /// <summary>
    /// The priority only applies in the cross-thread path; inline execution ignores it.
    /// </summary>
    public static void SafeBeginInvoke(this Dispatcher dispatcher, Action action, DispatcherPriority priority)
    {
        if (dispatcher == null)
        {
            action();
        }
        else if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(action, priority);
        }
        else
        {
            action();
        }
    }
    public static void SafeInvoke(this Dispatcher dispatcher, Action action)
    {
        if (dispatcher == null)
        {
            action();
        }
        else if (!dispatcher.CheckAccess())
        {
            // Blocks the calling thread until the dispatcher has run the action. An exception
            // thrown by the action surfaces here.
            dispatcher.Invoke(action);
        }
        else
        {
            action();
        }
    }
    public static void SafeInvoke(this Dispatcher dispatcher, Action action, DispatcherPriority priority)
    {
        if (dispatcher == null)
        {
            action();
        }
        else if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(action, priority);
        }
        else
        {
            action();
        }

    }

    public static async Task<T> SafeInvokeAsync<T>(this Dispatcher dispatcher, Func<Task<T>> action)
    {
        if (dispatcher == null)
        {
            return await action();
        }
        if (!dispatcher.CheckAccess())
        {
            // InvokeAsync starts the delegate on the dispatcher thread and yields the Task<T> it
            // returns. The second await waits for that async work to finish and unwraps the value.
            var result = await dispatcher.InvokeAsync(action);
            return await result;
        }
        else
        {
            return await action();
        }
    }
    public static async Task SafeInvokeAsync(this Dispatcher dispatcher, Func<Task> action)
    {
        if (dispatcher == null)
        {
            await action();
        }
        else if (!dispatcher.CheckAccess())
        {
            // Uses the same two-step await: the first await gets the Task returned by the action,
            // and the second waits for it to complete.
            var result = await dispatcher.InvokeAsync(action);
            await result;
        }
        else
        {
            await action();
        }

    }

    /// <summary>
    /// Returns the delegate's value from whichever of the three paths ran it.
    /// </summary>
    public static T SafeInvoke<T>(this Dispatcher dispatcher, Func<T> action)
    {
        T result;
        if (dispatcher == null)
        {
            result = action();
        } 
        else if (!dispatcher.CheckAccess())
        {
            result = dispatcher.Invoke(action);
        }
        else
        {
            result = action();
        }
        return result;
    }

}
