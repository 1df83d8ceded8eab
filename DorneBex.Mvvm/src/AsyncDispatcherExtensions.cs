namespace DorneBex.Mvvm;

/// <summary>
/// Extensions for the <see cref="IAsyncDispatcher"/> interface.
/// </summary>
public static class AsyncDispatcherExtensions
{
    /// <summary>
    /// Invokes an action.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="dispatcher" /> or <paramref name="action" /> are <see langword="null" />.
    /// </exception>
    /// <param name="dispatcher">This <see cref="IAsyncDispatcher" />.</param>
    /// <param name="action">The action to invoke synchronously.</param>
    /// <typeparam name="T">The type of the value returned by invoking the <paramref name="action" />.</typeparam>
    /// <returns>
    /// A <see cref="Task" />, whose <see cref="Task{TResult}.Result" /> will be the result of invoking
    /// <paramref name="action" />.
    /// </returns>
    public static Task<T> InvokeAsync<T>(this IAsyncDispatcher dispatcher, Func<T> action)
    {
        _ = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _ = action ?? throw new ArgumentNullException(nameof(action));

        // The function runs inside the dispatcher's callback, and its result is wrapped in an
        // already-completed task so it fits the dispatcher's Task-returning signature.
        return dispatcher.Invoke(() => Task.FromResult(action()));
    }

    /// <summary>
    /// Invokes an action.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="dispatcher" /> or <paramref name="action" /> are <see langword="null" />.
    /// </exception>
    /// <param name="dispatcher">This <see cref="IAsyncDispatcher" />.</param>
    /// <param name="action">The action to invoke synchronously.</param>
    /// <typeparam name="T">The type of the value returned by invoking the <paramref name="action" />.</typeparam>
    /// <returns>
    /// A <see cref="Task" />, whose value will be the result of invoking <paramref name="action" />.
    /// </returns>
    public static Task InvokeAsync<T>(this IAsyncDispatcher dispatcher, Action action)
    {
        _ = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _ = action ?? throw new ArgumentNullException(nameof(action));

        // T is never used here, so callers must still name some type argument to pick this
        // overload.
        return dispatcher.Invoke(() =>
        {
            action();
            return Task.CompletedTask;
        });
    }
}
