/*
 * Carries the identifier of a map project whose sync session has finished, as an immutable
 * message.
 */
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.ViewModels.Maps;

public class MapSyncSessionCompletedMessage
{
    public MapProjectIdentifier ProjectIdentifier { get; }

    public MapSyncSessionCompletedMessage(MapProjectIdentifier projectIdentifier)
    {
        ProjectIdentifier = projectIdentifier;
    }
}
