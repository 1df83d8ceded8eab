/*
 * Opens a map project while a progress notifier is made available to the open operation through
 * MapProgressContext for the duration of the call.
 */
using System.Threading.Tasks;
using DorneBex.Mvvm;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Gis.Geometry;

namespace ELBELIA.Alta.Storage;

public static class MapProjectManagerExtensions
{
    public static async Task<IMapStorageAccess> OpenMapProject(
        this IMapProjectManager mapProjectManager,
        MapProjectIdentifier mapProjectIdentifier,
        SubMapIdentifier subMapIdentifier,
        IProgressNotifier progressNotifier)
    {
        ArgumentNullException.ThrowIfNull(mapProjectManager);
        // Disposal runs only after the awaited open completes, so the notifier stays set for the
        // whole operation and is cleared afterwards.
        using var _ = MapProgressContext.EnableProgressContext(progressNotifier);
        return await mapProjectManager.OpenMapProject(mapProjectIdentifier, subMapIdentifier);
    }
}
