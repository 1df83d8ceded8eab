/*
 * Helpers that let a task run unawaited while its failure goes to a logger or callback, plus a way
 * to await the cancellation of a token.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis;

internal static class TaskExtensions
{
    /// <summary>
    /// As an async void method it returns to the caller at the first await, and the catch keeps any
    /// fault from escaping it.
    /// </summary>
    internal static async void SafeFireAndForget(this Task task, ILogger logger)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "A fire and forget task failed");

        }
    }

    /// <summary>
    /// Completes, by throwing OperationCanceledException, once the token is cancelled.
    /// </summary>
    internal static Task AwaitCancelled(this System.Threading.CancellationToken token)
    {
        return Task.Delay(System.Threading.Timeout.Infinite, token);
    }

    /// <summary>
    /// With no callback, any exception is caught and dropped.
    /// </summary>
    internal static async void SafeFireAndForget(this Task task, Action<Exception> onException = null)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            onException?.Invoke(ex);
        }
    }
}
