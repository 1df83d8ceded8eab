/*
 * Lets a task run without being awaited while still observing its failure. Each overload awaits
 * the task inside an async void method and passes any exception to a logger or callback, or drops
 * it if neither is given.
 */
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG;

internal static class TaskExtensions
{
    internal static async void SafeFireAndForget(this System.Threading.Tasks.Task task, ILogger? logger)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "A fire and forget task failed");
        }
    }

    internal static async void SafeFireAndForget(this System.Threading.Tasks.Task task, Action<Exception>? onException = null)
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
