/*
 * Immutable message with a map project's sync state: pending push and pull counts, each possibly
 * null, and whether a sync is running.
 */
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.ViewModels.Maps;

public class MapSyncStatusUpdatedMessage(MapProjectIdentifier projectIdentifier, long? pendingPush, long? pendingPull, bool isSyncing)
{
    public MapProjectIdentifier ProjectIdentifier { get; } = projectIdentifier;

    public long? PendingPush { get; } = pendingPush;

    public long? PendingPull { get; } = pendingPull;

    public bool IsSyncing { get; } = isSyncing;
}
