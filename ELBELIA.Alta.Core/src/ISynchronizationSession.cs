using System;
using System.Threading;
using System.Threading.Tasks;

using ELBELIA.Alta.Storage.System;

using DorneBex.Mvvm;

namespace ELBELIA.Alta
{
    /// <summary>
    /// A session for synchronizing a provisioned map to the cloud.
    /// </summary>
    public interface ISynchronizationSession : IAsyncDisposable
    {
        /// <summary>
        /// Occurs when the session is completed.
        /// </summary>
        event EventHandler SessionCompleted;

        /// <summary>
        /// The status of the synchronization.
        /// </summary>
        SynchronizationStatus Status { get; }

        /// <summary>
        /// The identifier of the map being synchronized.
        /// </summary>
        MapProjectIdentifier MapProjectIdentifier { get; }

        /// <summary>
        /// Attach a progress notifier to the session.
        /// </summary>
        /// <param name="progressNotifier">The progress notifier to attach.</param>
        /// <returns>An object to use to detach the progress notifier.</returns>
        IDisposable AttachProgressNotifier(IProgressNotifier progressNotifier);

        /// <summary>
        /// Waits for the synchronization to complete.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task to wait on for the completion of the session.</returns>
        Task WaitForCompletion(CancellationToken cancellationToken);

        /// <summary>
        /// Cancels the synchronization operation.
        /// </summary>
        /// <returns>An awaitable task.</returns>
        Task Cancel();
    }
}
