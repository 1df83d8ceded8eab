/*
 * Async message carrying the identifier of a map project whose availability changed, for
 * subscribers to act on.
 */
using ELBELIA.Alta.Storage.System;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Alta
{
    public class MapProjectAvailabilityChangedMessage : AsyncMessage
    {
        public MapProjectIdentifier Identifier { get; }

        public MapProjectAvailabilityChangedMessage(MapProjectIdentifier identifier)
        {
            Identifier = identifier;
        }
    }
}
