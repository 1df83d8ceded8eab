namespace ELBELIA.ServiceApp;

internal static class TaskExtensions
{
    /// <summary>
    /// Completes, by throwing OperationCanceledException, once the token is cancelled.
    /// </summary>
    internal static Task AwaitCancelled(this CancellationToken token)
    {
        return Task.Delay(Timeout.Infinite, token);
    }
}
