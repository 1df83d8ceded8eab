/*
 * Returns, asynchronously, a read-only list of actions available for a given map project.
 */
using ELBELIA.Alta.Storage.System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Storage
{
    public interface IMapProjectActionsProvider
    {
        Task<IReadOnlyList<MapProjectAction>> GetActionsForMapProject(MapProjectIdentifier mapProjectIdentifier);
    }

}
