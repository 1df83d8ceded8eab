/*
 * Builds a storage access object for a map held in cloud storage. The factory reads the map info
 * and, only when a sub-map identifier is given, the sub-map info. It then builds the access
 * through the protected constructor and awaits its initialization before returning it. The storage
 * is also kept in a property typed as cloud storage.
 */
using System.Collections.Immutable;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using DorneBex.DataSync;
using DorneBex.Gis;
using DorneBex.Mvvm;
using Destructurama.Attributed;
using ELBELIA.Alta.Gnss;
using Microsoft.Datasync.Client.SQLiteStore;

namespace ELBELIA.Alta.Storage.Map;

public class CloudMapStorageAccess : MapStorageAccess
{

    protected CloudMapStorageAccess(ICloudMapStorage storage, System.SystemMapInfo systemMapInfo, MapInfo mapInfo, SubMapInfo subMapInfo)
        : base(storage,systemMapInfo, mapInfo, subMapInfo)
    {
        Storage = storage;
    }

    public static Task<CloudMapStorageAccess> Create(ICloudMapStorage storage, System.SystemMapInfo systemMapInfo)
    {
        // Passing SubMapIdentifier.None means no sub-map info is loaded, so the access covers the
        // whole map.
        return Create(storage, systemMapInfo, System.SubMapIdentifier.None);
    }
    
    public static async Task<CloudMapStorageAccess> Create(ICloudMapStorage storage, System.SystemMapInfo systemMapInfo,System.SubMapIdentifier subMapIdentifier)
    {
        MapInfo mapInfo = await storage.GetMapInfo();

        SubMapInfo? subMapInfo = null;
        if(subMapIdentifier.IsNone == false)
        {
            SubMapInfo loadedSubMap = await storage.GetSubMapInfo(subMapIdentifier);
            subMapInfo = loadedSubMap;
        }
        
        var access = new CloudMapStorageAccess(storage, systemMapInfo, mapInfo, subMapInfo);
        // Awaited here so that callers get the access only after Initialize has finished.
        await access.Initialize(mapInfo, subMapInfo);

        return access;
    }

    public ICloudMapStorage Storage { get; }
}
