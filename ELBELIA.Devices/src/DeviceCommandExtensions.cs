/*
 * Extension methods turn an awaitable device command result into a plain Task, either unbounded or
 * bounded by a millisecond count, a TimeSpan or a caller's token. Each bounded overload awaits the
 * unbounded AsTask through WithCancellation and then checks its token once more. A token that has
 * fired by then always ends in OperationCanceledException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Devices
{
    public static class DeviceCommandExtensions
    {
        public static async Task AsTask(this IDeviceCommandResult result)
        {
            await result.ConfigureAwait(false);
        }

        public static async Task AsTask(this IDeviceCommandResult result, int timeout)
        {
            // The int is read as milliseconds, and the using disposes the source on exit, which
            // stops its timer.
            using var tokenSource = new CancellationTokenSource(timeout);

            await result.AsTask().WithCancellation(tokenSource.Token).ConfigureAwait(false);
            // This check runs after the wait, so a timeout that fires as the command completes
            // still throws rather than returning normally.
            tokenSource.Token.ThrowIfCancellationRequested();
        }

        public static async Task AsTask(this IDeviceCommandResult result, TimeSpan timeout)
        {
            using var tokenSource = new CancellationTokenSource(timeout);

            await result.AsTask().WithCancellation(tokenSource.Token).ConfigureAwait(false);
            tokenSource.Token.ThrowIfCancellationRequested();
        }

        public static async Task AsTask(this IDeviceCommandResult result, CancellationToken cancellationToken)
        {
            await result.AsTask().WithCancellation(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
