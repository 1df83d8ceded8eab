/*
 * Manages map projects for the active user. It creates, opens, deletes, lists and looks up maps
 * and sub-maps, and activates or deactivates a map by project and sub-map identifier. Events
 * report changes to the active user, the active map and individual projects. ActiveUser and
 * MapAccess are nullable, so callers must handle their absence. GetAllMaps streams its results as
 * an async sequence.
 */
using DorneBex.Licensing.Model;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Storage
{
    public interface IMapProjectManager : IDisposable
    {
        UserAccount? ActiveUser { get; }
        IMapStorageAccess? MapAccess { get; }
        ISystemStorage SystemStorage { get; }
        event EventHandler<AsyncEventArgs>? ActiveUserChanged;
        Task ActivateMap(MapProjectIdentifier projectIdentifier, SubMapIdentifier subMapIdentifier);
        Task DeactivateMap();
        event EventHandler<AsyncEventArgs>? ActiveMapChanged;
        Task<MapProjectIdentifier> CreateNewMap(CreateMapRequest createMapRequest);
        Task DeleteMap(MapProjectIdentifier mapProjectIdentifier);
        Task DeleteSubMap(MapProjectIdentifier mapProjectIdentifier, SubMapIdentifier subMapIdentifier);
        /// <summary>
        /// Returns storage access for a project and sub-map directly; ActivateMap is a separate
        /// call.
        /// </summary>
        Task<IMapStorageAccess> OpenMapProject(MapProjectIdentifier mapProjectIdentifier, SubMapIdentifier subMapIdentifier);
        Task<DateTime?> GetModifiedTime(MapProjectIdentifier mapProjectIdentifier);
        event EventHandler<MapProjectEventArgs>? MapProjectChanged;
        IAsyncEnumerable<SystemMapInfo> GetAllMaps();
        Task<SystemMapInfo?> GetMap(MapProjectIdentifier mapProjectIdentifier);
    }

}
