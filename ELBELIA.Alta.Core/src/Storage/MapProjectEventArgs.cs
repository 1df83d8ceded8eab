/*
 * Asynchronous event arguments that carry the identifier of one map project, fixed when the object
 * is constructed.
 */
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Storage;

public sealed  class MapProjectEventArgs
            : AsyncEventArgs
       
{
        public MapProjectEventArgs(MapProjectIdentifier mapProjectIdentifier)
        {
            MapProjectIdentifier = mapProjectIdentifier;
        }

        public MapProjectIdentifier MapProjectIdentifier { get; }
    
}
