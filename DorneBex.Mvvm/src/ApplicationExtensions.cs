namespace DorneBex.Mvvm;

/// <summary>
/// Extensions for <see cref="IApplication"/>.
/// </summary>
public static class ApplicationExtensions
{
    /// <summary>
    /// Runs the action on another thread if necessary. If the call to the method itself is already on a
    /// non-main thread, the <paramref name="action"/> runs in that thread.
    /// </summary>
    /// <param name="app">The <see cref="IApplication"/> instance.</param>
    /// <param name="action">The action.</param>
    /// <returns>
    /// A <see cref="Task"/>.
    /// </returns>
    public static Task RunOffMainThread(this IApplication app, Func<Task> action)
    {
        // On the main thread the work moves to the thread pool. Elsewhere the delegate runs inline
        // on the caller's thread, so it must not block a thread the caller depends on.
        return app.IsMainThread ? Task.Run(action) : action();
    }

    /// <summary>
    /// Runs the action on another thread if necessary. If the call to the method itself is already on a
    /// non-main thread, the <paramref name="action"/> runs in that thread.
    /// </summary>
    /// <typeparam name="T">The return value of the task.</typeparam>
    /// <param name="app">The <see cref="IApplication"/> instance.</param>
    /// <param name="action">The action.</param>
    /// <returns>
    /// A <see cref="Task"/>.
    /// </returns>
    public static Task<T> RunOffMainThread<T>(this IApplication app, Func<Task<T>> action)
    {
        return app.IsMainThread ? Task.Run(action) : action();
    }

    /// <summary>
    /// Runs the action on another thread if necessary. If the call to the method itself is already on a
    /// non-main thread, the <paramref name="action"/> runs in that thread.
    /// </summary>
    /// <typeparam name="T">The return value of the task.</typeparam>
    /// <param name="app">The <see cref="IApplication"/> instance.</param>
    /// <param name="action">The action.</param>
    /// <returns>
    /// A <see cref="Task"/>.
    /// </returns>
    public static Task<T> RunOffMainThread<T>(this IApplication app, Func<T> action)
    {
        // Off the main thread the function runs synchronously before this returns. Any exception
        // it throws then propagates directly instead of faulting the returned task.
        return app.IsMainThread ? Task.Run(action) : Task.FromResult(action());
    }
}
