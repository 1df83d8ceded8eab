/*
 * Awaitable forms of WaitHandle.WaitOne that return true when the handle is signalled, return
 * false on timeout, and are cancelled when the token fires. A thread-pool wait and a token
 * registration both try to complete one TaskCompletionSource; the first Try* call wins and the
 * later one has no effect. The finally block releases both registrations however the wait ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Devices
{
    public static class WaitHandleExtensions
    {
        public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout,
            CancellationToken cancellationToken)
        {
            RegisteredWaitHandle registeredHandle = null;
            var tokenRegistration = new CancellationTokenRegistration();
            try
            {
                var tcs = new TaskCompletionSource<bool>();
                // With executeOnlyOnce set to true, the callback runs a single time, reporting
                // either a signal or a timeout.
                registeredHandle = ThreadPool.RegisterWaitForSingleObject(handle,
                    (state, timedOut) => ((TaskCompletionSource<bool>) state).TrySetResult(!timedOut),
                    tcs,
                    millisecondsTimeout,
                    true);
                tokenRegistration = cancellationToken.Register(
                    state => ((TaskCompletionSource<bool>) state).TrySetCanceled(),
                    tcs);
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                registeredHandle?.Unregister(null);
                tokenRegistration.Dispose();
            }
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The cast truncates the TimeSpan to whole milliseconds.
            return handle.WaitOneAsync((int) timeout.TotalMilliseconds, cancellationToken);
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken)
        {
            // −1 is Timeout.Infinite, so only a signal or cancellation ends this wait.
            return handle.WaitOneAsync(-1, cancellationToken);
        }
    }
}
