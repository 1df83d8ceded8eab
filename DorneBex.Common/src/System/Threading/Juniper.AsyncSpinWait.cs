using System.Runtime.CompilerServices;

namespace System.Threading;

/// <summary>
/// Provides some form of async ability to the SpinWait mechanism.
/// </summary>
public static class AsyncSpinWait
{
    /// <summary>
    /// Attempts to wait until the given <see cref="condition"/> function returns true.
    /// </summary>
    /// <param name="condition">The function to check for a true response.
    /// If the response is not true, a delay by <see cref="spinPeriod"/> will occur until either the
    /// timeout occurs or the function returns true.
    /// If the function throws an exception, this call will end and return the exception inside the 
    /// task. Either awaiting the task or accessing the <see cref="Task.Exception"/> will cause
    /// the exception to surface. Consider embedding your own desired exception logic  in the
    /// condition function to prevent exceptions.</param>
    /// <param name="timeout">The maximum period of time to wait until the function returns true.
    /// A timeout of <see cref="TimeSpan.Zero"/> is a valid value, and prevents any spin-waiting and
    /// simply returns the value of one invocation of the <see cref="condition"/> function.</param>
    /// <param name="spinPeriod">An optional delay period between each check for a true function response.
    /// If not specified, the default of 20ms is used.</param>
    /// <exception cref="Exception">Any exception thrown from the wrapped condition function.</exception>
    /// <returns>True if the condition eventually returns true, otherwise false if the timeout is exceeded.</returns>
    public static Task<bool> SpinUntil(Func<bool> condition, TimeSpan timeout, TimeSpan? spinPeriod = null)
        => SpinUntil(() => Task.FromResult(condition()),
            (int)timeout.TotalMilliseconds, GetSpinPeriod(spinPeriod));

    /// <summary>
    /// Attempts to wait until the given <see cref="condition"/> function returns true.
    /// </summary>
    /// <param name="condition">The task function to check for a true response.
    /// If the response is not true, a delay by <see cref="spinPeriod"/>
    /// will occur until either the timeout occurs, or the function returns true.
    /// If the function throws an exception, this call will end and return the exception inside the 
    /// task. Either awaiting the task or accessing the <see cref="Task.Exception"/> will cause
    /// the exception to surface. Consider embedding your own desired exception logic  in the
    /// condition function to prevent exceptions.</param>
    /// <param name="timeout">The maximum period of time to wait until the function returns true.
    /// A timeout of <see cref="TimeSpan.Zero"/> is a valid value, and prevents any spin-waiting and
    /// simply returns the value of one invocation of the <see cref="condition"/> function.</param>
    /// <param name="spinPeriod">An optional delay period between each check for a true function response.
    /// If not specified, the default of 20ms is used. Then period is always awaited before calling the
    /// async condition task.</param>
    /// <exception cref="Exception">Any exception thrown from the wrapped condition function.</exception>
    /// <returns>True if the condition eventually returns true, otherwise false if the timeout is exceeded.</returns>
    public static Task<bool> SpinUntil(Func<Task<bool>> condition, TimeSpan timeout, TimeSpan? spinPeriod = null)
        => SpinUntil(condition, (int)timeout.TotalMilliseconds, GetSpinPeriod(spinPeriod));

    /// <summary>
    /// Attempts to wait until the given <see cref="condition"/> function returns true.
    /// </summary>
    /// <param name="condition">The function to check for a true response.
    /// If the response is not true, a delay by <see cref="spinPeriod"/>
    /// will occur until either the timeout occurs, or the function returns true.
    /// If the function throws an exception, this call will end and return the exception inside the 
    /// task. Either awaiting the task or accessing the <see cref="Task.Exception"/> will cause
    /// the exception to surface. Consider embedding your own desired exception logic  in the
    /// condition function to prevent exceptions.</param>
    /// <param name="cancellationToken">The cancellation token that defines the desired </param>
    /// <param name="spinPeriod">An optional delay period between each check for a true function response.
    /// If not specified, the default of 20ms is used.</param>
    /// <exception cref="Exception">Any exception thrown from the wrapped condition function.</exception>
    /// <returns>True if the condition eventually returns true, otherwise false if the timeout is exceeded.</returns>
    public static Task<bool> SpinUntil(Func<bool> condition, CancellationToken cancellationToken,
        TimeSpan? spinPeriod = null)
        => SpinUntil(() => Task.FromResult(condition()),
            -1, GetSpinPeriod(spinPeriod), cancellationToken);

    /// <summary>
    /// Attempts to wait until the given <see cref="condition"/> function returns true.
    /// </summary>
    /// <param name="condition">The task function to check for a true response.
    /// If the response is not true, a delay by <see cref="spinPeriod"/>
    /// will occur until either the timeout occurs, or the function returns true.
    /// If the function throws an exception, this call will end and return the exception inside the 
    /// task. Either awaiting the task or accessing the <see cref="Task.Exception"/> will cause
    /// the exception to surface. Consider embedding your own desired exception logic  in the
    /// condition function to prevent exceptions.</param>
    /// <param name="cancellationToken">The cancellation token that defines the desired </param>
    /// <param name="spinPeriod">An optional delay period between each check for a true function response.
    /// If not specified, the default of 20ms is used. Then period is always awaited before calling the
    /// async condition task.</param>
    /// <exception cref="Exception">Any exception thrown from the wrapped condition function.</exception>
    /// <returns>True if the condition eventually returns true, otherwise false if the timeout is exceeded.</returns>
    public static Task<bool> SpinUntil(Func<Task<bool>> condition, CancellationToken cancellationToken,
        TimeSpan? spinPeriod = null)
        => SpinUntil(condition, -1, GetSpinPeriod(spinPeriod), cancellationToken);

    /// <summary>
    /// Default spin period of 20ms
    /// </summary>
    private static readonly TimeSpan DefaultSpinPeriod = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Fractional milliseconds are rounded up, so 0.1 ms becomes 1 ms and a delay is never
    /// shortened to zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int GetSpinPeriod(TimeSpan? spinPeriod) => (int)Math.Ceiling((spinPeriod ?? DefaultSpinPeriod).TotalMilliseconds);

    /// <summary>
    /// A millisecondsTimeout of -1 means no timeout. The timeout is cast from a TimeSpan, so
    /// durations longer than int.MaxValue milliseconds overflow.
    /// </summary>
    private static async Task<bool> SpinUntil(Func<Task<bool>> condition, int millisecondsTimeout, int spinPeriod,
        CancellationToken? cancellationToken = null)
    {
        // if we get our condition within the first iteration, yay
        if (await condition().ConfigureAwait(false))
            return true;

        // once more cause it won't suck...
        await Task.Yield();

        // The condition is checked twice before any delay, once right away and once after
        // yielding, so fast conditions avoid the delay entirely.
        if (await condition().ConfigureAwait(false))
            return true;

        try
        {
            // With no timeout, the loop ends only when the condition turns true or the token is
            // cancelled. Cancellation ends up in the catch below.
            if (millisecondsTimeout == -1)
            {
                do
                    await Task.Delay(spinPeriod, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
                while (!await condition().ConfigureAwait(false));

                return true;
            }

            // With a timeout of zero, the token source is cancelled at once, so the first delay
            // throws and the catch checks the condition once more.
            using var timerCancellationTokenSource = new CancellationTokenSource(millisecondsTimeout);
            using var linkedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(timerCancellationTokenSource.Token,
                    cancellationToken ?? CancellationToken.None);

            do
            {
                // A cancelled delay throws, which moves control to the catch block.
                await Task.Delay(spinPeriod, linkedCancellationTokenSource.Token).ConfigureAwait(false);

                // if we didn't get here because of a cancellation, yay
                if (linkedCancellationTokenSource.Token.IsCancellationRequested)
                    continue;

                if (await condition().ConfigureAwait(false))
                    return true;
            } while (!linkedCancellationTokenSource.Token.IsCancellationRequested);

            return await condition().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On timeout or cancellation the result of one final check is returned, so a condition
            // that became true at the last moment still counts. An exception thrown by the
            // condition here propagates.
            return await condition();
        }
    }
}
