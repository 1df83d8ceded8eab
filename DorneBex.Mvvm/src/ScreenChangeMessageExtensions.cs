/*
 * Extension helpers for screen change messages: one-shot continuations hooked to a message's
 * Hidden or Showing event, an awaitable ShowDialog that completes once the message is hidden, and
 * small null-tolerant and capability checks. The continuation helpers return the same message so
 * calls can be chained before Show. ShowDialog builds on AfterHidden and the Hidden event, and
 * attaches both before Show is awaited.
 */
using System;
using System.Threading.Tasks;

namespace DorneBex.Mvvm;

public static class ScreenChangeMessageExtensions
{
    public static T AfterHidden<T>(this T message, Func<T, ValueTask> continuation) where T : IScreenChangeMessage
    {
        // The handler removes itself on its first call, so the continuation runs at most once per
        // registration; the message is returned for chaining.
        message.Hidden += HandleHidden;

        return message;

        async void HandleHidden(object sender, AsyncEventArgs args)
        {
            message.Hidden -= HandleHidden;

            await args.HandleAsync(() => continuation(message)).ConfigureAwait(false);
        }
    }

    public static T AfterHidden<T>(this T message, Action<T> continuation) where T : IScreenChangeMessage
    {
        message.Hidden += HandleHidden;

        return message;

        async void HandleHidden(object sender, AsyncEventArgs args)
        {
            message.Hidden -= HandleHidden;

            // The synchronous action is wrapped to return a completed ValueTask so it goes through
            // the same HandleAsync path as the async overload.
            await args.HandleAsync(() =>
            {
                continuation(message);

                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
        }
    }

    public static T AfterShown<T>(this T message, Func<T, ValueTask> continuation) where T : IScreenChangeMessage
    {
        // Hooks the Showing event, so the continuation runs when showing starts and detaches
        // itself after the first time.
        message.Showing += HandleShowing;

        return message;

        async void HandleShowing(object sender, AsyncEventArgs args)
        {
            message.Showing -= HandleShowing;

            await args.HandleAsync(() => continuation(message)).ConfigureAwait(false);
        }
    }

    public static T AfterShown<T>(this T message, Action<T> continuation) where T : IScreenChangeMessage
    {
        message.Showing += HandleShowing;

        return message;

        async void HandleShowing(object sender, AsyncEventArgs args)
        {
            message.Showing -= HandleShowing;

            await args.HandleAsync(() =>
            {
                continuation(message);

                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
        }
    }

    public static bool IsActive<T>(this T message) where T : IScreenChangeMessage
        => message?.IsShowing == true && !message.IsHideRequested;

    public static async Task ShowDialog<T>(this T message, Func<T, Task> afterHidden = null) where T : IScreenChangeMessage
    {
        // RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
        // the Hidden handler that completes it.
        var hiddenCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        TaskCompletionSource<bool> afterHiddenCompletion = null;
        // Subscribed before Show is awaited, so a Hidden event raised during or right after
        // showing is not missed.
        message.Hidden += HandleHidden;

        if (afterHidden != null)
        {
            afterHiddenCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            message.AfterHidden(AfterHidden);
        }

        await message.Show().ConfigureAwait(false);

        if (afterHiddenCompletion != null)
        {
            // With a continuation, the dialog task ends only after both the hide and the
            // continuation finish; a continuation exception faults the returned task.
            await Task.WhenAll(hiddenCompletion.Task, afterHiddenCompletion.Task).ConfigureAwait(false);
        }
        else
        {
            await hiddenCompletion.Task.ConfigureAwait(false);
        }

        void HandleHidden(object sender, EventArgs args)
        {
            message.Hidden -= HandleHidden;
            hiddenCompletion.TrySetResult(true);
        }

        async ValueTask AfterHidden(T m)
        {
            try
            {
                await afterHidden(m).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                afterHiddenCompletion.TrySetException(ex);
            }
            finally
            {
                // If the catch already set an exception, this TrySetResult does nothing, so the
                // failure is not overwritten.
                afterHiddenCompletion.TrySetResult(true);
            }
        }
    }

    public static Task TryHide<T>(this T message, Action<T> beforeHide = null) where T : IScreenChangeMessage
    {
        if (message == null)
        {
            // A null message is treated as already hidden, and beforeHide is not called.
            return Task.CompletedTask;
        }

        beforeHide?.Invoke(message);

        return message.Hide();
    }

    public static bool TryTokenize<T>(this T message, string token) where T : IScreenChangeMessage
    {
        if (message is not ITokenizableScreenChangeMessage tokenizable)
        {
            return false;
        }

        tokenizable.Tokenize(token);

        return true;
    }
}
