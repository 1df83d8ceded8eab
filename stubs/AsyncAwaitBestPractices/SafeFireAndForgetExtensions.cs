// Stand-in for AsyncAwaitBestPractices' SafeFireAndForget: runs a task without awaiting it and routes its exception.
namespace AsyncAwaitBestPractices;

public static class SafeFireAndForgetExtensions
{
    private static Action<Exception>? _onException;
    private static bool _shouldAlwaysRethrowException;

    /// <summary>When true, an exception is rethrown after the handlers have seen it.</summary>
    public static void Initialize(bool shouldAlwaysRethrowException = false)
        => _shouldAlwaysRethrowException = shouldAlwaysRethrowException;

    /// <summary>Handler called for every exception of a fire-and-forget task, besides the per-call one.</summary>
    public static void SetDefaultExceptionHandling(Action<Exception> onException)
        => _onException = onException ?? throw new ArgumentNullException(nameof(onException));

    /// <summary>Removes the default handler.</summary>
    public static void RemoveDefaultExceptionHandling() => _onException = null;

    public static void SafeFireAndForget(this Task task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
        => HandleSafeFireAndForget(task, continueOnCapturedContext, onException);

    public static void SafeFireAndForget<TException>(this Task task, Action<TException>? onException = null, bool continueOnCapturedContext = false)
        where TException : Exception
        => HandleSafeFireAndForget(task, continueOnCapturedContext, onException);

    public static void SafeFireAndForget(this ValueTask task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
        => HandleSafeFireAndForget(task.AsTask(), continueOnCapturedContext, onException);

    public static void SafeFireAndForget<T>(this ValueTask<T> task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
        => HandleSafeFireAndForget(task.AsTask(), continueOnCapturedContext, onException);

    // An exception goes to the default and the per-call handler and is otherwise swallowed, unless Initialize(true) was called.
    private static async void HandleSafeFireAndForget<TException>(Task task, bool continueOnCapturedContext, Action<TException>? onException)
        where TException : Exception
    {
        try
        {
            await task.ConfigureAwait(continueOnCapturedContext);
        }
        catch (TException ex)
        {
            _onException?.Invoke(ex);
            onException?.Invoke(ex);

            if (_shouldAlwaysRethrowException)
                throw;
        }
    }
}
