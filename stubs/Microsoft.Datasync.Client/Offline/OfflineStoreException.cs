// Stand-in for Microsoft.Datasync.Client (not served): an offline store operation failed.
namespace Microsoft.Datasync.Client.Offline;

public class OfflineStoreException : Exception
{
    public OfflineStoreException(string message) : base(message) { }

    public OfflineStoreException(string message, Exception? innerException) : base(message, innerException) { }
}
