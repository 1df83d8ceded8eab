using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

using ELBELIA.Alta.Storage.System;

using DorneBex.Mvvm;

namespace ELBELIA.Alta
{
    /// <summary>
    /// The synchronization controller.
    /// </summary>
    public interface ISynchronizationController
    {
        /// <summary>
        /// Occurs when a synchronization session is completed.
        /// </summary>
        event EventHandler<SynchronizationSessionEventArgs> SynchronizationSessionCompleted;

        /// <summary>
        /// Occurs when a synchronization session is started.
        /// </summary>
        event EventHandler<SynchronizationSessionEventArgs> SynchronizationSessionStarted;

        /// <summary>
        /// The synchronization sessions.
        /// </summary>
        ImmutableList<ISynchronizationSession> SynchronizationSessions { get; }

        /// <summary>
        /// The time between synchronization attempts.
        /// </summary>
        TimeSpan SynchronizationInterval { get; }

        /// <summary>
        /// Synchronize the provided map project.
        /// </summary>
        /// <param name="mapProjectIdentifier">The identifier of the map to sync.</param>
        /// <param name="direction">The direction to sync the map.</param>
        /// <returns>A sync session, or null if the synchronization should not proceed.</returns>
        Task<ISynchronizationSession> Synchronize(
            MapProjectIdentifier mapProjectIdentifier,
            CloudSyncDirection direction = CloudSyncDirection.UpAndDown);
    }
}
