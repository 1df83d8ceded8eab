/*
 * Manages map projects on top of the project registry and the synchronizable map factory.
 * Activation opens the map, loads it into the shared MapStorageAccessWrapper, records it in system
 * storage and in the saved settings, and then raises ActiveMapChanged. Creating and deleting maps
 * or sub-maps raise MapProjectChanged, and account changes are forwarded as ActiveUserChanged.
 */
using System.IO;
using DorneBex.DataSync;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.Interfaces;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Storage.DataSync;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Storage;

/// <summary>
/// The maps of the DataSync storage: listed from the project registry, created and opened through
/// the synchronizable map factory; the active one is held in the application's map access.
/// </summary>
public sealed class MapProjectManager : IMapProjectManager
{
    private readonly IAccountManager _accountManager;
    /// <summary>
    /// Shared wrapper that holds the active map. MapAccess hands it out only while it is loaded,
    /// and Dispose disposes it.
    /// </summary>
    private readonly MapStorageAccessWrapper _activeMap;
    private readonly SynchronizableMapStorageFactory _mapFactory;
    private readonly IMirusPathsProvider _pathsProvider;
    private readonly IProjectRegistry _projectRegistry;
    private readonly ISettings _settings;

    public MapProjectManager(SynchronizableMapStorageFactory mapFactory, IProjectRegistry projectRegistry, ISystemStorage systemStorage,
        MapStorageAccessWrapper activeMap, IAccountManager accountManager, ISettings settings, IMirusPathsProvider pathsProvider)
    {
        _mapFactory = mapFactory ?? throw new ArgumentNullException(nameof(mapFactory));
        _projectRegistry = projectRegistry ?? throw new ArgumentNullException(nameof(projectRegistry));
        SystemStorage = systemStorage ?? throw new ArgumentNullException(nameof(systemStorage));
        _activeMap = activeMap ?? throw new ArgumentNullException(nameof(activeMap));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _pathsProvider = pathsProvider ?? throw new ArgumentNullException(nameof(pathsProvider));

        // Forwards every account change as ActiveUserChanged through the event args' HandleAsync,
        // which receives the async forwarding.
        _accountManager.ActiveAccountChanged += (_, e) => e.HandleAsync(async () => await ActiveUserChanged.InvokeAsync(this));
    }

    public UserAccount? ActiveUser => _accountManager.ActiveAccount;

    /// <summary>
    /// Null when no map is loaded, so callers never get an empty wrapper.
    /// </summary>
    public IMapStorageAccess? MapAccess => _activeMap.IsLoaded ? _activeMap : null;

    public ISystemStorage SystemStorage { get; }

    public event EventHandler<AsyncEventArgs>? ActiveUserChanged;

    public event EventHandler<AsyncEventArgs>? ActiveMapChanged;

    public event EventHandler<MapProjectEventArgs>? MapProjectChanged;

    public async Task ActivateMap(MapProjectIdentifier projectIdentifier, SubMapIdentifier subMapIdentifier)
    {
        // The map is opened before anything is recorded. If opening throws, the wrapper, system
        // storage and settings keep the previous map. The settings are saved so
        // ActiveMapLoadService can reactivate this map at the next start.
        _activeMap.LoadMapAccess(await OpenMapProject(projectIdentifier, subMapIdentifier));
        await SystemStorage.SetCurrentMap(projectIdentifier, subMapIdentifier);
        _settings.ActiveMap = new ActiveMapSetting(projectIdentifier, subMapIdentifier);
        _settings.Save();
        await ActiveMapChanged.InvokeAsync(this);
    }

    public async Task DeactivateMap()
    {
        // Loading null empties the wrapper. Clearing ActiveMap and saving means the next start
        // opens no map.
        _activeMap.LoadMapAccess(null);
        _settings.ActiveMap = null!;
        _settings.Save();
        await ActiveMapChanged.InvokeAsync(this);
    }

    public async Task<MapProjectIdentifier> CreateNewMap(CreateMapRequest createMapRequest)
    {
        var projectIdentifier = await _mapFactory.CreateMap(createMapRequest);
        await MapProjectChanged.InvokeAsync(this, new MapProjectEventArgs(projectIdentifier));
        return projectIdentifier;
    }

    /// <summary>
    /// Removes the map's folder (only inside the maps folders) and its registry entry; the active
    /// map is released first.
    /// </summary>
    public async Task DeleteMap(MapProjectIdentifier mapProjectIdentifier)
    {
        // Deactivates only when the deleted map is both loaded and the one recorded in settings;
        // the static Equals also handles a null ActiveMap.
        if (_activeMap.IsLoaded && Equals(_settings.ActiveMap?.MapProjectIdentifier, mapProjectIdentifier))
        {
            await DeactivateMap();
        }

        var project = await _projectRegistry.FindProject(mapProjectIdentifier.Id);
        // An unregistered project, or one with an empty Filepath, passes a null path to
        // SafeDeleteProject.
        await mapProjectIdentifier.SafeDeleteProject(string.IsNullOrEmpty(project?.Filepath) ? null : new DorneBex.Core.IO.FilePath(project.Filepath), _pathsProvider);
        // The registry entry is removed only after the folder deletion completes, so a failed
        // deletion leaves the map listed.
        await _projectRegistry.RemoveProject(mapProjectIdentifier.Id);
        await MapProjectChanged.InvokeAsync(this, new MapProjectEventArgs(mapProjectIdentifier));
    }

    public async Task DeleteSubMap(MapProjectIdentifier mapProjectIdentifier, SubMapIdentifier subMapIdentifier)
    {
        // Opened without a sub-map only to delete one sub-map's info; the using block disposes the
        // access afterwards.
        using (var mapAccess = await OpenMapProject(mapProjectIdentifier, SubMapIdentifier.None))
        {
            await mapAccess.Storage.DeleteSubMapInfo(subMapIdentifier);
        }

        await MapProjectChanged.InvokeAsync(this, new MapProjectEventArgs(mapProjectIdentifier));
    }

    /// <summary>
    /// A cloud map not yet on this computer is downloaded, reporting to the progress context.
    /// </summary>
    public async Task<IMapStorageAccess> OpenMapProject(MapProjectIdentifier mapProjectIdentifier, SubMapIdentifier subMapIdentifier)
    {
        var storage = await _mapFactory.OpenMap(new OpenMapRequest(mapProjectIdentifier, true, MapProgressContext.GetProgressContext()!));
        try
        {
            // A map missing from the registry still gets a plain SystemMapInfo.
            var systemMapInfo = await GetMap(mapProjectIdentifier) ?? new SystemMapInfo(mapProjectIdentifier);
            // The opened storage must be ICloudMapStorage; otherwise the cast throws and is
            // handled by the catch below.
            return await CloudMapStorageAccess.Create((ICloudMapStorage)storage, systemMapInfo, subMapIdentifier);
        }
        catch
        {
            // Disposes the storage opened above when wrapping fails, then rethrows the original
            // exception with its stack trace.
            storage.Dispose();
            throw;
        }
    }

    public async Task<DateTime?> GetModifiedTime(MapProjectIdentifier mapProjectIdentifier)
    {
        var project = await _projectRegistry.FindProject(mapProjectIdentifier.Id);
        // The registry file's local last-write time; null when the project is unregistered or its
        // file is not on disk.
        return project is not null && File.Exists(project.Filepath) ? File.GetLastWriteTime(project.Filepath) : null;
    }

    public async IAsyncEnumerable<SystemMapInfo> GetAllMaps()
    {
        // Items are converted and yielded one at a time as the registry enumeration produces them.
        var projects = await _projectRegistry.GetProjects(new ProjectListOptions(true, false));
        await foreach (var project in projects)
        {
            yield return ToSystemMapInfo(project);
        }
    }

    public async Task<SystemMapInfo?> GetMap(MapProjectIdentifier mapProjectIdentifier)
    {
        var project = await _projectRegistry.FindProject(mapProjectIdentifier.Id);
        return project is null ? null : ToSystemMapInfo(project);
    }

    /// <summary>
    /// Releases only the active-map wrapper.
    /// </summary>
    public void Dispose()
    {
        _activeMap.Dispose();
    }

    /// <summary>
    /// A cloud map listed by the portal is not downloaded; one held in a local file is.
    /// </summary>
    private static SystemMapInfo ToSystemMapInfo(LocalStorageInfo project) => project switch
    {
        CloudStorageInfo cloud => new SystemCloudMapInfo(cloud.ToMapProjectIdentifier(), false, creationDate: (MapCreationDate)cloud.CreatedAt),
        { IsLocal: false } => new SystemCloudMapInfo(project.ToMapProjectIdentifier(), true),
        _ => new SystemMapInfo(project.ToMapProjectIdentifier()),
    };
}
