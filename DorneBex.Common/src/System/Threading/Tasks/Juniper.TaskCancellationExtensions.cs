namespace System.Threading.Tasks;

/// <summary>
/// Awaiting until a token fires: the returned task is cancelled when the token fires first. The awaited
/// task itself keeps running.
/// </summary>
public static class TaskCancellationExtensions
{
    public static Task WithCancellation(this Task task, CancellationToken cancellationToken)
        => task.WaitAsync(cancellationToken);

    public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        => task.WaitAsync(cancellationToken);
}
