/*
 * Fire-and-forget helpers that await a task without blocking the caller and keep its failure from
 * escaping the async void method.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
    internal static class TaskExtensions
    {
        internal static async void SafeFireAndForget(this Task task, ILogger logger)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed task is logged as an error, together with its exception.
                logger.LogError(ex, "A fire and forget task failed");
            }
        }

        internal static async void SafeFireAndForget(this Task task, Action<Exception> onException = null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // With no callback, every exception, including cancellation, is swallowed
                // silently.
                onException?.Invoke(ex);
            }
        }
    }
}
