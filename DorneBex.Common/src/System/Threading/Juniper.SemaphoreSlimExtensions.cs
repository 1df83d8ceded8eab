namespace System.Threading;

public static class SemaphoreSlimExtensions
{
    /// <summary>
    /// Waits for the <see cref="SemaphoreSlim"/> asynchronously and returns a disposable object
    /// allowing for a using statement to be safer in complex async operations. This should only be used
    /// inside an async function.
    /// </summary>
    /// <param name="semaphoreSlim"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async ValueTask<IDisposable> WaitAsyncAsDisposable(this SemaphoreSlim semaphoreSlim, CancellationToken? cancellationToken = null)
    {
        // A zero-timeout attempt first, so a free semaphore is taken without the cancellable wait.
        var success = await semaphoreSlim.WaitAsync(0).ConfigureAwait(false);

        if (success)
            return new SemaphoreSlimReleaseDisposable(semaphoreSlim);

        // A cancelled wait throws and returns nothing to dispose, so there is nothing to release.
        if (cancellationToken.HasValue)
            await semaphoreSlim.WaitAsync(cancellationToken.Value).ConfigureAwait(false);
        else
            await semaphoreSlim.WaitAsync().ConfigureAwait(false);

        return new SemaphoreSlimReleaseDisposable(semaphoreSlim);
    }

    /// <summary>
    /// Waits for the <see cref="SemaphoreSlim"/> and returns a disposable object
    /// allowing for a using statement to be safer in complex async operations.
    /// </summary>
    /// <param name="semaphoreSlim"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    /// <exception cref="TimeoutException"></exception>
    public static IDisposable WaitAsDisposable(this SemaphoreSlim semaphoreSlim, TimeSpan? timeout = null)
    {
        if (timeout.HasValue)
        {
            // A failed timed wait throws instead of returning a releaser, so Release is never
            // called for a slot that was not taken.
            if (!semaphoreSlim.Wait(timeout.Value))
                throw new TimeoutException("The semaphore was not available");
        }
        else
        {
            semaphoreSlim.Wait();
        }

        return new SemaphoreSlimReleaseDisposable(semaphoreSlim);
    }

    /// <summary>
    /// Provides an <see cref="IDisposable"/> interface around an <see cref="SemaphoreSlim"/>
    /// </summary>
    private sealed class SemaphoreSlimReleaseDisposable : IDisposable
    {
        private readonly SemaphoreSlim _semaphoreSlim;
        private          int           _disposed;

        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="semaphoreSlim"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public SemaphoreSlimReleaseDisposable(SemaphoreSlim semaphoreSlim)
            => _semaphoreSlim = semaphoreSlim ?? throw new ArgumentNullException(nameof(semaphoreSlim));

        /// <summary>
        /// Relases the <see cref="SemaphoreSlim"/>. Can be called as many times as desired safely,
        /// but only releases once.
        /// </summary>
        public void Dispose()
        {
            // The atomic flag ensures only the first Dispose releases, even when called from
            // several threads at once. Extra calls would otherwise release slots that other
            // callers still hold.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            _semaphoreSlim.Release();
        }
    }
}
