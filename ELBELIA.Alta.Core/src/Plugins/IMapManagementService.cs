/*
 * Adds export checks, exporter creation and delete and copy hooks to map button provision.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels.Maps;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

public interface IMapManagementService : IMapButtonProvider
{
    /// <summary>
    /// Answers asynchronously for a given storage, attribute list, target path and advanced-data
    /// flag.
    /// </summary>
    Task<bool> CanExport(IMapStorageAccess mapStorageAccess, IReadOnlyList<SpatialAttribute> exportAttributes, string exportFilepath, bool includeAdvancedData);

    /// <summary>
    /// Builds an exporter for one sub-map; includeCycleData defaults to false.
    /// </summary>
    IMapExporter CreateExporter(IMapStorageAccess mapStorageAccess, SubMapIdentifier subMapIdentifier, IList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, bool includeCycleData = false);

    /// <summary>
    /// preventDelete is passed by ref, so an implementation can set the caller's variable.
    /// </summary>
    Task OnDeleteMap(MapInfoViewModel selectedMap, ref bool preventDelete);

    /// <summary>
    /// Receives the copied map's info and storage together with the original storage.
    /// </summary>
    Task OnMapCopy(MapInfo copiedMapInfo, IGeoMapStorage copiedMapStorage, IGeoMapStorage originalMapStorage);
}
