/*
 * Runs a task without the caller awaiting it: each overload awaits the task inside an async void
 * method and hands any exception to a logger or an optional callback, so no exception escapes.
 */
namespace ELBELIA.Devices.VCG;

using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

internal static class TaskExtensions
{
    internal static async void SafeFireAndForget( this Task task, ILogger logger )
    {
        try
        {
            await task.ConfigureAwait( false );
        }
        catch ( Exception exc )
        {
            logger.LogError( exc, "A fire and forget task failed" );
        }
    }

    internal static async void SafeFireAndForget( this Task task, Action<Exception>? onException = null )
    {
        try
        {
            await task.ConfigureAwait( false );
        }
        catch ( Exception exc )
        {
            // When no callback is passed, the exception is caught and dropped without any record.
            onException?.Invoke( exc );
        }
    }
}
