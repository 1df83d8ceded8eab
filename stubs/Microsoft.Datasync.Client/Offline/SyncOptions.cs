// Stand-in for Microsoft.Datasync.Client (not served): options and results of push and pull.
using Microsoft.Datasync.Client.Offline.Queue;

namespace Microsoft.Datasync.Client.Offline;

public class PushOptions
{
    /// <summary>
    /// How many operations may be sent at once; operations on one item always go in order.
    /// </summary>
    public int ParallelOperations { get; set; } = 1;
}

public class PullOptions
{
    /// <summary>
    /// Whether items written by this call also get an update queued for the next push.
    /// </summary>
    public bool PushOperationQueue { get; set; }

    /// <summary>
    /// Key of the delta token that remembers the newest item pulled; null uses "inc_" and the table name.
    /// </summary>
    public string? QueryId { get; set; }

    public int PageSize { get; set; } = 100;
}

public enum PushStatus
{
    /// <summary>Every operation was sent.</summary>
    Complete,
    /// <summary>Every operation was sent, and the server refused at least one.</summary>
    Aborted,
    CancelledByNetworkError,
    CancelledByAuthenticationError,
    CancelledByOfflineStoreError,
    CancelledByToken,
    CancelledByException,
}

public class PushCompletionResult
{
    public PushCompletionResult(IReadOnlyCollection<TableOperationError> errors, PushStatus status)
    {
        Errors = errors;
        Status = status;
    }

    public IReadOnlyCollection<TableOperationError> Errors { get; }

    public PushStatus Status { get; }

    public bool IsSuccessful => Status == PushStatus.Complete && Errors.Count == 0;
}

public class PushFailedException : Exception
{
    public PushFailedException(PushCompletionResult pushResult, Exception? innerException = null)
        : base($"Push failed with status {pushResult.Status} and {pushResult.Errors.Count} errors", innerException)
    {
        PushResult = pushResult;
    }

    public PushCompletionResult PushResult { get; }
}

public enum SynchronizationEventType
{
    PushStarted,
    ItemWillBePushed,
    ItemWasPushed,
    PushFinished,
    PullStarted,
    ItemWillBeStored,
    OperationCompleted,
    PullFinished,
}

public class SynchronizationEventArgs : EventArgs
{
    public SynchronizationEventType EventType { get; init; }

    public string? TableName { get; init; }

    public string? ItemId { get; init; }

    public long ItemsProcessed { get; init; }

    public long QueueLength { get; init; }

    public bool? IsSuccessful { get; init; }
}
