using DorneBex.DataSync.CloudSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync;

/// <summary>
/// Adds cloud sync on top of local storage. Push always runs before pull, so local edits go out
/// first.
/// </summary>
public interface ISynchronizableDataStorage : IDataStorage, ITemplateStorage
{
    /// <summary>
    /// Gets a value indicating whether this storage is offline only.
    /// Offline databases cannot synchronize with the cloud.
    /// </summary>
    bool IsOfflineOnly { get; }

    /// <summary>
    /// Gets the number of pending push operations that have not yet been synchronized with the cloud server.
    /// If this value is 0, there are no changes.
    /// </summary>
    long PendingPushOperations { get; }

    /// <summary>
    /// Gets the number of pending pull operations that have not yet been synchronized from the cloud server.
    /// If this value is 0, there are no changes.
    /// This value only returns a number if PendingPushOperations is currently synchronizing; otherwise it is null.
    /// </summary>
    long? PendingPullOperations { get; }

    /// <summary>
    /// Gets the number of pending attachment push operations that have not yet been synchronized with the cloud server.
    /// If this value is 0, there are no changes.
    /// </summary>
    long PendingAttachmentPushOperations { get; }

    /// <summary>
    /// Gets a value indicating whether there are pending push operations.
    /// </summary>
    bool HasPendingPushData { get; }

    /// <summary>
    /// Determines if the storage is synchronizing right now.
    /// </summary>
    bool SyncInProgress { get; }

    /// <summary>
    /// Gets or sets if sync is currently paused.
    /// </summary>
    bool SyncingPaused { get; set; }

    /// <summary>
    /// Gets the amount of elapsed time since the last sync.
    /// </summary>
    TimeSpan LastSync { get; }

    /// <summary>
    /// Event raised when synchronization completed.
    /// </summary>
    event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

    /// <summary>
    /// Event raised when synchronization state changed.
    /// </summary>
    event EventHandler? SyncStateChanged;

    /// <summary>
    /// Event raised when synchronization fails.
    /// </summary>
    event EventHandler<SyncFailedEventArgs>? SyncFailed;

    /// <summary>
    /// Event raised when a cloud API HTTP request is about to be made.
    /// </summary>
    event EventHandler<PreviewHttpRequestEventArgs>? PreviewHttpRequest;

    /// <summary>
    /// Gets the cloud service URI.
    /// </summary>
    Uri ServiceUri { get; }

    /// <summary>
    /// Synchronizes data between the cloud service and the local database.
    /// It is safe to call this method frequently.
    /// </summary>
    /// <remarks>
    /// This method will synchronize both the push and pull, but will only attempt to do so if there is a connection.
    /// It will push first, followed by the pull.
    /// This method will do nothing if <seealso cref="IsOfflineOnly"/> is true.
    /// </remarks>
    /// <param name="token">An optional cancellation token.</param>
    Task SynchronizeAsync(CancellationToken? token = null);

    /// <summary>
    /// Loads all the items from a single table into local storage that do not exist in local storage.
    /// </summary>
    /// <typeparam name="T">The type of entity to pull.</typeparam>
    /// <returns>A task that completes when the operation is done.</returns>
    Task PullTable<T>() where T : UintaData;

    /// <summary>
    /// Pushes changes to the remote service.
    /// </summary>
    /// <param name="token">An optional cancellation token.</param>
    Task Push(CancellationToken? token = null);

    /// <summary>
    /// Pushes pending attachments to the remote blob storage.
    /// </summary>
    /// <param name="deleteLocalCopyAfterUpload">True to delete the local attachment file after successfully uploading to the cloud.</param>
    Task PushAttachments(bool deleteLocalCopyAfterUpload = false);

    /// <summary>
    /// Gets the Template from the Cloud and merges it into the local offline template.
    /// </summary>
    Task PullTemplateAsync();

    /// <summary>
    /// Gets the number of pending pull operations that have not yet been synchronized.
    /// </summary>
    /// <param name="token">The cancellation token to use for this operation.</param>
    Task<long> GetPendingPullCount(CancellationToken token);

    /// <summary>
    /// Reinitializes the offline database for an existing authenticated cloud project.
    /// This re-downloads the template and pulls current field data from the cloud,
    /// discarding the stale offline cache. Use this when a device re-opens a project
    /// after a long period offline and the local template no longer matches the cloud.
    /// </summary>
    Task Reinitialize();
}
