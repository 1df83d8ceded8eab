/*
 * Exception that signals an aborted sync; because it derives from OperationCanceledException,
 * handlers that catch cancellation also catch it.
 */
namespace DorneBex.DataSync.CloudSync;

public class AbortSyncException : OperationCanceledException
{
    public AbortSyncException()
    {
    }

    public AbortSyncException(string message)
        : base(message)
    {
    }

    public AbortSyncException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
