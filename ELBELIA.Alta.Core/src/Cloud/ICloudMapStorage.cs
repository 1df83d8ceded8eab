using System.Threading;
using System.Threading.Tasks;

using ELBELIA.Alta.Gnss;

using DorneBex.DataSync;

namespace ELBELIA.Alta.Cloud
{
    /// <summary>
    /// Represents a cloud or local map project storage.
    /// </summary>
    public interface ICloudMapStorage : IGeoMapStorage, ISynchronizableDataStorage
    {
        /// <summary>
        /// Gets the blob storage client of this storage.
        /// </summary>
        IBlobStorageClient BlobStorageClient { get; }

        /// <summary>
        /// Synchronize any database level settings.
        /// </summary>
        /// <returns>An awaitable task.</returns>
        Task SyncUserTable(CancellationToken token);

        /// <summary>
        /// Synchronize all settings.
        /// </summary>
        /// <returns>An awaitable task.</returns>
        Task SyncSettings();

        /// <summary>
        /// Synchronize the storage with the given options.
        /// </summary>
        /// <param name="options">The synchronization options.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>An awaitable task.</returns>
        Task Sync(SynchronizeOptions options, CancellationToken? cancellationToken = default);
    }
}
