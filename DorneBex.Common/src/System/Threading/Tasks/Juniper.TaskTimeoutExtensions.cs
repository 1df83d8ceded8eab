namespace System.Threading.Tasks;

/// <summary>
/// Awaiting with a time limit: the returned task faults with <see cref="TimeoutException"/> when the limit
/// passes first, and is cancelled when the token fires first. The awaited task itself keeps running.
/// </summary>
public static class TaskTimeoutExtensions
{
    public static Task WithTimeout(this Task task, TimeSpan timeout, CancellationToken cancellationToken = default)
        => task.WaitAsync(timeout, cancellationToken);

    public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout, CancellationToken cancellationToken = default)
        => task.WaitAsync(timeout, cancellationToken);
}
