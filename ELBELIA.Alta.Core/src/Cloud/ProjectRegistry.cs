/*
 * Keeps a per-user registry of map projects, saved as indented JSON keyed by project id, and
 * merges it with unregistered `.hmdb` databases found on disk and with projects reported by the
 * cloud project manager. Reads go through `LoadFromFile`, which first recomputes the registry path
 * from the active user. Writes go through `SaveProjectsToFile`, and a one-slot semaphore
 * serializes access to the file. Shared state lives in three immutable collections that are
 * swapped through `ImmutableInterlocked`, so concurrent callers each work on a complete snapshot.
 * Cloud scans reconcile remote details with registered entries, and the cached cloud list is
 * emptied whenever the selected license changes.
 */
using System.Collections.Immutable;
using System.IO;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Storage;
using DorneBex.Core;
using DorneBex.Core.Extensions;
using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using FileDatabaseType = DorneBex.DataSync.StorageType;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;
using IOSearchOption = System.IO.SearchOption;

namespace ELBELIA.Alta.Cloud;

/// <summary>
/// Maintains the local directory and pairing of user map projects
/// with records of known cloud projects.
/// </summary>
/// <remarks>
/// Loads projects that are stored locally and adds cloud projects
/// that are known to be available from the cloud.
/// </remarks>
[Injectable<IProjectRegistry>(InjectAs.ForwardSingleton)]
[Injectable(InjectAs.Singleton)]
public class ProjectRegistry : IProjectRegistry
{
    private readonly IAccountManager _accountManager;
    private readonly ICloudProjectManager _cloudProjectManager;
    private readonly ILogger _logger;
    private readonly MirusPaths _mirusPaths;

    /// <summary>
    /// Registry JSON path for the active user. Only `UpdateSummaryFilePath` assigns it, so it stays
    /// null until the first load or save.
    /// </summary>
    private string _currentPath;
    /// <summary>
    /// Registered projects keyed by project id. This is the exact dictionary serialized to the
    /// registry file.
    /// </summary>
    private ImmutableDictionary<string, LocalStorageInfo> _projectsById = ImmutableDictionary<string, LocalStorageInfo>.Empty;
    /// <summary>
    /// Results of the last unregistered scan: cloud projects missing from the registry, plus local
    /// databases missing from it. `UpdateUnregisteredProjects` replaces the whole list.
    /// </summary>
    private ImmutableList<LocalStorageInfo> _unregisteredProjects = ImmutableList<LocalStorageInfo>.Empty;
    /// <summary>
    /// Filled wholesale by `FetchAvailableCloudProjects` and extended one entry at a time by
    /// `AddOrReplaceStorageInfo`. Emptied on license change.
    /// </summary>
    private ImmutableList<CloudStorageInfo> _cachedCloudProjects = ImmutableList<CloudStorageInfo>.Empty;
    /// <summary>
    /// Guards only the registry file reads and writes, not the in-memory collections.
    /// </summary>
    private readonly SemaphoreSlim _projectFileLock = new(1, 1);

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="mirusPaths">The instance of the <see cref="MirusPaths"/> class to be used.</param>
    /// <param name="accountManager">The instance of the <see cref="IAccountManager"/> class to be used.</param>
    /// <param name="cloudProjectManager">The instance of the <see cref="ICloudProjectManager"/> class to be used.</param>
    /// <param name="logger">The instance of the <see cref="ILogger"/> class to be used.</param>
    public ProjectRegistry(
        MirusPaths mirusPaths,
        IAccountManager accountManager,
        ICloudProjectManager cloudProjectManager,
        ILogger<ProjectRegistry> logger)
    {
        _mirusPaths = mirusPaths.ThrowIfNull();
        _accountManager = accountManager.ThrowIfNull();
        _cloudProjectManager = cloudProjectManager.ThrowIfNull();
        _logger = logger.ThrowIfNull();

        // updated cached cloud projects when license group is changed
        accountManager.PrimaryLicenseManager.SelectedLicenseChanged += AccountManager_ActiveLicenseChanged;
    }

    /// <inheritdoc />
    public IReadOnlyList<CloudStorageInfo> CachedCloudProjects => _cachedCloudProjects.ToList();

    /// <inheritdoc />
    public async Task<LocalStorageInfo> FindProject(string projectId)
    {
        // First pass uses the cached lists. It does no disk or cloud scan, and it reloads the file
        // only if the user path changed or the registry is empty. `silent` suppresses toast
        // notifications.
        var project = await (await GetProjects(new ProjectListOptions(IncludeUnregisteredProjects: true, UseCache: true), true))
                .FirstOrDefaultAsync(si => si.ProjectId == projectId);

        if (project == null)
        {
            // Fallback forces a file reload and a full disk and cloud rescan, which may also
            // persist newly found local projects. Returns null if neither pass finds the id.
            project = await (await GetProjects(new ProjectListOptions(IncludeUnregisteredProjects: true, UseCache: false), true))
                .FirstOrDefaultAsync(si => si.ProjectId == projectId);
        }

        return project;
    }

    /// <inheritdoc />
    public async Task<IAsyncEnumerable<LocalStorageInfo>> GetProjects(ProjectListOptions options, bool silent)
    {
        // `UseCache = false` also forces the registry file to be reread.
        var refresh = !options.UseCache;
        await LoadFromFile(refresh);

        // Registered projects always come first, and unregistered entries are appended after them.
        var projects = _projectsById.Values.ToList();

        if (options.IncludeUnregisteredProjects)
        {
            if (options.UseCache)
            {
                // Cached path returns the last scan results as they are, without touching disk or
                // network.
                projects.AddRange(_unregisteredProjects);
                projects.AddRange(_cachedCloudProjects);
            }
            else
            {
                // Here `refresh` is always true, so `GetUnregisteredProjects` runs a fresh scan. A
                // null result is treated as empty.
                var unregisteredProjects = (await GetUnregisteredProjects(_projectsById, refresh, silent))?.ToList()
                    ?? new List<LocalStorageInfo>();
                projects.AddRange(unregisteredProjects);

                // add any missing unregistered projects to the project repository file
                if (unregisteredProjects.Count > 0 && refresh)
                {
                    _logger.LogInformation("Adding missing unregistered local projects to the project registry");
                    // Only local entries are written into the registry. Cloud-only candidates stay
                    // in the unregistered list and are not persisted.
                    foreach (var p in unregisteredProjects.Where(s => s.IsLocal))
                    {
                        InternalAddOrReplaceProjectInfo(p);
                    }

                    await SaveProjectsToFile();
                }
            }
        }

        // Wraps a list built here, so registry changes made after this point do not alter the
        // returned sequence.
        return projects.ToAsyncEnumerable();
    }

    /// <inheritdoc />
    public Task<IAsyncEnumerable<LocalStorageInfo>> GetProjects(ProjectListOptions options) => GetProjects(options, false);

    /// <inheritdoc />
    public async Task AddOrReplaceStorageInfo(LocalStorageInfo localStorageInfo, bool updateCloud = true)
    {
        // Non-local, non-cloud entries are first pushed to the cloud as an Update edit. If that
        // call throws, nothing local changes. The cloud scan passes `updateCloud` false so remote
        // details are not written back.
        if (!localStorageInfo.IsLocal && localStorageInfo is not CloudStorageInfo && updateCloud)
        {
            _logger.LogInformation("Updating project details in the cloud");
            await _cloudProjectManager.EditProjectDetails(new EditProjectRequest(
                localStorageInfo.ProjectId,
                localStorageInfo.ToCloudProjectInfo(),
                CloudProjectDetailsEditType.Update));
        }

        CloudStorageInfo cloudStorageInfo = localStorageInfo as CloudStorageInfo;
        if (cloudStorageInfo != null)
        {
            // The registry stores a plain `LocalStorageInfo` copy with `IsLocal` false and `Mode`
            // null, so the file never holds the cloud subtype. The original object goes into the
            // cached cloud list.
            LocalStorageInfo cachedCloudProject = new(cloudStorageInfo.Name, cloudStorageInfo.SubscriptionId, cloudStorageInfo.ProjectId,
                false, cloudStorageInfo.Filepath, cloudStorageInfo.UserId, cloudStorageInfo.Color, cloudStorageInfo.Icon,
                cloudStorageInfo.FolderPath, cloudStorageInfo.ServiceUri, null) { Mode = null };
            InternalAddOrReplaceProjectInfo(cachedCloudProject);

            // Adds only when the list does not already contain an equal entry, so repeated calls
            // do not duplicate it.
            ImmutableInterlocked.Update(ref _cachedCloudProjects, l => !l.Contains(cloudStorageInfo) ? l.Add(cloudStorageInfo) : l);
        }
        else
        {
            InternalAddOrReplaceProjectInfo(localStorageInfo);
        }

        // Every path ends in a save, which throws `InvalidOperationException` if no registry path
        // can be determined.
        await SaveProjectsToFile();
    }

    /// <inheritdoc />
    public async Task RemoveProject(string id)
    {
        // remove from the registry file
        bool matchFound = ImmutableInterlocked.TryRemove(ref _projectsById, id, out _);
        // The file is rewritten only when the registry actually held the id.
        if (matchFound)
        {
            await SaveProjectsToFile();
        }

        // also remove this project from cached cloud and unregistered project lists
        var cloudCacheMatch = CachedCloudProjects.FirstOrDefault(p => p.ProjectId == id);
        var unregisteredMatch = _unregisteredProjects.FirstOrDefault(p => p.ProjectId == id);

        // With no cached or unregistered entry for the id, no cloud lookup is made.
        if (cloudCacheMatch is null && unregisteredMatch is null)
        {
            return;
        }

        bool removeFromCache = false;

        try
        {
            // check to see if this project exists remotely, it not, then it was deleted
            var cloudProject = await _cloudProjectManager.GetProject(id);
            // A project is treated as deleted if the single lookup returns null, or if it is
            // absent from the full project list.
            if (cloudProject is null)
            {
                removeFromCache = true;
            }
            else
            {
                var cloudProjects = await _cloudProjectManager.GetProjects();
                var projectExists = cloudProjects.FirstOrDefault(p => p.ProjectId == id);
                removeFromCache = projectExists is null;
            }
        }
        catch { }

        // If either lookup throws, `removeFromCache` stays false and the cached entries are kept.
        if (removeFromCache)
        {
            if (cloudCacheMatch is not null)
            {
                ImmutableInterlocked.Update(ref _cachedCloudProjects, l => l.Remove(cloudCacheMatch));
            }
            if (unregisteredMatch is not null)
            {
                ImmutableInterlocked.Update(ref _unregisteredProjects, l => l.Remove(unregisteredMatch));
            }
        }
    }

    /// <inheritdoc />
    public string GetProjectFileName(string projectName) => projectName + ".hmdb";

    /// <inheritdoc />
    public async Task<FilePath> GetProjectFilePath(string projectId, string projectName)
    {
        // Result is `<user maps>/<user id>/<projectId>/<projectName>.hmdb`; for example id "p1"
        // and name "Roads" gives `.../p1/Roads.hmdb`.
        var dir = await GetProjectDirectory(projectId);
        return dir.CombineWithFilePath(GetProjectFileName(projectName));
    }

    /// <inheritdoc />
    public async Task<DirectoryPath> GetProjectDirectory(string projectId)
    {
        var userMaps = await GetUserMapsRoot();
        return userMaps.Combine(projectId);
    }

    // This method does not save back to the file!
    private void InternalAddOrReplaceProjectInfo(LocalStorageInfo localStorageInfo) =>
        ImmutableInterlocked.AddOrUpdate(ref _projectsById, localStorageInfo.ProjectId, _ => localStorageInfo, (_, _) => localStorageInfo);

    /// <summary>
    /// Scans synchronously when there are no earlier results or a refresh is forced. Otherwise it
    /// returns the earlier results immediately and rescans in the background.
    /// </summary>
    private async Task<IEnumerable<LocalStorageInfo>> GetUnregisteredProjects(
        IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects,
        bool forceRefresh = false,
        bool silent = false)
    {
        if (_unregisteredProjects.Count == 0 || forceRefresh)
        {
            return await UpdateUnregisteredProjects(registeredProjects, silent);
        }

        // The background rescan is silent, and it replaces `_unregisteredProjects` once it
        // finishes. Its exceptions do not reach this caller.
        Task.Run(() => UpdateUnregisteredProjects(registeredProjects, true)).SafeFireAndForget();

        // Filters against the registry passed in, so projects registered since the last scan are
        // dropped from the returned results.
        return _unregisteredProjects
            .Where(p => !registeredProjects.ContainsKey(p.ProjectId));
    }

    /// <summary>
    /// Runs the cloud and disk scans concurrently, then merges them with cloud entries taking
    /// precedence.
    /// </summary>
    private async Task<IReadOnlyList<LocalStorageInfo>> UpdateUnregisteredProjects(
        IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects,
        bool silent = false)
    {
        _logger.LogInformation("Updating unregistered projects");
        var unregisteredProjects = new List<LocalStorageInfo>();

        var cloudProjectsTask = GetCloudProjects(registeredProjects, silent);
        var localOnlyProjectsTask = GetUnregisteredLocalProjects(registeredProjects);

        if (!silent)
        {
            _logger.LogDebug("Waiting task completion to fetch unregistered projects");
        }

        // `Result` below does not block, because both tasks have completed by this point.
        await Task.WhenAll(cloudProjectsTask, localOnlyProjectsTask);
        unregisteredProjects.AddRange(cloudProjectsTask.Result);

        // Example: cloud returns A and B, disk finds B and C; the result is A, B (the cloud entry)
        // and C.
        var existingIds = unregisteredProjects.Select(p => p.ProjectId).ToHashSet();
        var newLocalOnlyProjects = localOnlyProjectsTask.Result
            .Where(p => !existingIds.Contains(p.ProjectId))
            .ToList();
        unregisteredProjects.AddRange(newLocalOnlyProjects);

        // Clear then AddRange replaces the whole list in one atomic swap.
        ImmutableInterlocked.Update(ref _unregisteredProjects, l => l.Clear().AddRange(unregisteredProjects));

        return unregisteredProjects;
    }

    private async Task<IReadOnlyCollection<LocalStorageInfo>> GetUnregisteredLocalProjects(IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects)
    {
        var localProjects = new List<LocalStorageInfo>();

        // Both are required because each new entry takes its subscription id and user account id
        // from them.
        if (_accountManager.ActiveAccount == null || _accountManager.PrimaryLicenseManager.SelectedLicense == null)
        {
            _logger.LogDebug("No active account, so unregistered local project will not be scanned");
            return localProjects;
        }

        var userMapsDir = await GetUserMapsRoot();

        if (!userMapsDir.Exists)
        {
            _logger.LogWarning("Could not determine local user's projects directory path");
            return localProjects;
        }

        // Each subfolder of the user's maps root is treated as a project folder named by project
        // id.
        var ownedDirs = userMapsDir.GetDirectories();
        // Keyed by file path; two registered entries sharing a `Filepath` make `ToDictionary`
        // throw.
        var mappedPaths = registeredProjects.Values.ToDictionary(k => k.Filepath);

        _logger.LogDebug("Scanning file system for unregistered local project");
        foreach (var dir in ownedDirs)
        {
            // skip any mapped projects
            var projectId = IOPath.GetFileName(dir);
            // A folder named after a registered id is skipped entirely.
            if (registeredProjects.ContainsKey(projectId))
            {
                continue;
            }

            // Only top-level `.hmdb` files are examined. A file already referenced by a registered
            // entry is skipped, even inside a folder with another name.
            foreach (var filepath in Directory.GetFiles(dir, "*.hmdb"))
            {
                if (mappedPaths.ContainsKey(filepath))
                {
                    continue;
                }

                var fileInfo = new FileInfo(filepath);

                try
                {
                    var dbInfo = await DataStorageInspector.GetProjectDatabaseInfo(fileInfo);
                    // Databases of any other storage type are logged and ignored.
                    if (dbInfo.DatabaseType != FileDatabaseType.DataStorage)
                    {
                        _logger.LogInformation("A local {0} database file ({1}) exists in the projects directory",
                            dbInfo.DatabaseType, fileInfo.Name);
                        continue;
                    }

                    // The id stored in the database wins. If it is missing, the folder name is
                    // used.
                    projectId = dbInfo.DetectedProjectId ?? IOPath.GetFileName(dir);
                    // The name is the file name without its extension, `IsLocal` is true, and the
                    // containing folder becomes the folder path.
                    var localOnlyProjectInfo = new LocalStorageInfo(
                        IOPath.GetFileNameWithoutExtension(filepath),
                        _accountManager.PrimaryLicenseManager.SelectedLicense.SubscriptionId, projectId, true,
                        filepath, _accountManager.ActiveAccount.UserAccountId, dbInfo.TemplateInfo?.Color,
                        dbInfo.TemplateInfo?.Icon, dir,  null, null);

                    _logger.LogDebug("Detected unregistered local project {0}", localOnlyProjectInfo.Name);
                    localProjects.Add(localOnlyProjectInfo);
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged, and the scan continues with the rest.
                    _logger.LogWarning(ex, "Detected an unregistered local project, but registration failed. {0}", filepath);
                }
            }
        }

        if (localProjects.Count > 0)
        {
            _logger.LogWarning("Found {Count} unregistered local projects", localProjects.Count);
        }

        return localProjects;
    }

    /// <summary>
    /// Races the fetch against an 8000 ms delay. On timeout it returns empty, but the fetch keeps
    /// running and may still update the registry and cache later.
    /// </summary>
    private async Task<IReadOnlyCollection<LocalStorageInfo>> GetCloudProjects(IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects, bool silent)
    {
        var loadCloudProjectsTask = GetCloudProjectsTask(registeredProjects, silent);

        var timeoutTask = Task.Delay(8000);
        var completedTask = await Task.WhenAny(loadCloudProjectsTask, timeoutTask);
        if (completedTask != loadCloudProjectsTask)
        {
            _logger.LogWarning("Timed out while getting projects");
            if (!silent)
            {
                await ToastNotification.ShowWarning("Failed to update available cloud projects");
            }

            return Array.Empty<LocalStorageInfo>();
        }

        return loadCloudProjectsTask.Result;
    }

    private async Task<IReadOnlyCollection<LocalStorageInfo>> GetCloudProjectsTask(IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects, bool silent)
    {
        // Falls back to refreshing the account when none is active yet.
        var userAccount = _accountManager.ActiveAccount ?? await _accountManager.RefreshActiveUserAccount();
        if (userAccount == null)
        {
            _logger.LogInformation("No user account found to fetch cloud projects");
            return Array.Empty<LocalStorageInfo>();
        }

        if (!await _accountManager.IsOnline().ConfigureAwait(false))
        {
            _logger.LogDebug("Offline so cloud projects cannot be fetched");
            return Array.Empty<LocalStorageInfo>();
        }

        try
        {
            _logger.LogDebug("Fetching cloud projects");
            // This call also replaces `_cachedCloudProjects` with the fetched list.
            var cloudProjectDetails = await FetchAvailableCloudProjects().ConfigureAwait(false);

            // Copied so the removals below do not touch the caller's dictionary.
            var currentProjects = registeredProjects
                .ToDictionary(p => p.Key, v => v.Value);
            var cloudProjects = new Dictionary<string, LocalStorageInfo>();

            foreach (var candidate in cloudProjectDetails)
            {
                // A registered match is removed from the copy. If its details differ, the updated
                // entry is written to the registry without a cloud edit. Unmatched candidates are
                // collected as unregistered.
                if (currentProjects.TryGetValue(candidate.ProjectId, out var existing))
                {
                    currentProjects.Remove(existing.ProjectId);
                    if (!candidate.Matches(existing, out var updated))
                    {
                        _logger.LogInformation($"Remote cloud project details changed for {candidate.Name} from what is stored locally for {existing.Name}");
                        await AddOrReplaceStorageInfo(updated, false);
                    }
                }
                else
                {
                    cloudProjects.Add(candidate.ProjectId, candidate);
                }
            }

            // any `currentProjects` remaning are not in cloud details, so they probably were deleted
            await RemoveDeletedCloudProjects(currentProjects, cloudProjects);

            // Returns only cloud projects that are not in the registry.
            return cloudProjects.Values;
        }
        catch (GetProjectsException ex)
        {
            // A `GetProjectsException` shows a warning toast only when not silent.
            _logger.LogWarning(ex, "Failed to scan for cloud projects");
            if (!silent)
            {
                await ToastNotification.ShowWarning("Failed to update available cloud projects");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh cloud projects");
            // Any other exception shows an error toast, even in silent mode.
            await ToastNotification.ShowError("Failed to update available cloud projects");
        }

        // Every failure path ends here with an empty result.
        return Array.Empty<LocalStorageInfo>();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CloudStorageInfo>> FetchAvailableCloudProjects()
    {
        var cloudStorageInfo = await _cloudProjectManager.GetProjects();
        // Keeps only entries that carry cloud project metadata.
        var cloudProjects = cloudStorageInfo.Where(s => s.TryGetMirusCloudProjectMetaData(out _)).ToList();

        // Replaces the whole cache, dropping entries added earlier through
        // `AddOrReplaceStorageInfo`.
        ImmutableInterlocked.Update(ref _cachedCloudProjects, _ => cloudProjects.ToImmutableList());

        return cloudProjects;
    }

    /// <summary>
    /// `localProjects` holds the registered entries the cloud did not return.
    /// </summary>
    private async Task RemoveDeletedCloudProjects(
        Dictionary<string, LocalStorageInfo> localProjects,
        IReadOnlyDictionary<string, LocalStorageInfo> remoteOnlyProjects)
    {
        foreach (var lp in localProjects)
        {
            // Entries already local are left alone, as are any also present among the cloud-only
            // candidates.
            if (remoteOnlyProjects.ContainsKey(lp.Key) || lp.Value.IsLocal)
            {
                continue;
            }

            // Record copy marked local. Because it is local, `AddOrReplaceStorageInfo` makes no
            // cloud call, and each conversion saves the file.
            var localCopy = lp.Value with { IsLocal = true };
            _logger.LogWarning(
                "Converting deleted cloud project '{Name}' ({ServiceUri}) to local only project",
                localCopy.Name, localCopy.ServiceUri);
            await AddOrReplaceStorageInfo(localCopy);
        }
    }

    private async Task SaveProjectsToFile()
    {
        // Serialized before the path is refreshed. The content is a snapshot of the registry at
        // this moment.
        var contents = JsonConvert.SerializeObject(_projectsById, Formatting.Indented);
        await UpdateSummaryFilePath();
        if (string.IsNullOrEmpty(_currentPath))
        {
            throw new InvalidOperationException("The current path has not been initialized");
        }
        // Only the write itself is held under the lock.
        using (await _projectFileLock.WaitAsyncAsDisposable())
        {
            await IOFile.WriteAllTextAsync(_currentPath, contents);
        }
    }

    private async Task LoadFromFile(bool forceRefresh)
    {
        var updatedPath = await UpdateSummaryFilePath();
        // Example: the first call sees an empty registry and loads; later calls for the same user
        // skip loading unless forced or the user changes.
        if ((updatedPath || _projectsById.Count == 0) || forceRefresh)
        {
            // do I have the project registry file?
            if (!string.IsNullOrWhiteSpace(_currentPath) && IOFile.Exists(_currentPath))
            {
                var currentProjects = new Dictionary<string, LocalStorageInfo>();

                // A JSON `null` document deserializes to null and is handled below.
                var contents = string.Empty;
                using (await _projectFileLock.WaitAsyncAsDisposable())
                {
                    contents = await IOFile.ReadAllTextAsync(_currentPath);
                }

                try
                {
                    currentProjects = JsonConvert.DeserializeObject<Dictionary<string, LocalStorageInfo>>(contents);
                }
                catch (JsonReaderException ex)
                {
                    // A malformed file empties the registry without rewriting the file.
                    _logger.LogWarning("Failed to read project registry JSON:\\n{0}", contents);
                    _logger.LogError(ex, "Project registry file appears to be mis-formatted");
                    ImmutableInterlocked.Update(ref _projectsById, d => d.Clear());
                    return;
                }

                if (currentProjects != null)
                {
                    // do the local files exist?
                    var projectsFound = currentProjects.Values.ToList();
                    // `projectsFound` is a separate list, so entries can be removed from
                    // `currentProjects` during this loop.
                    foreach (var project in projectsFound.Where(project => !IOFile.Exists(project.Filepath)))
                    {
                        _logger.LogWarning($"Project file does not exist for {project.Name}");
                        currentProjects.Remove(project.ProjectId);

                        // Looks for the file again under the current maps root by id and name. The
                        // entry is kept only if it is found there.
                        var revisedProject = await GetProjectFromCurrentProjectRoot(project);
                        if (revisedProject != null)
                        {
                            _logger.LogInformation($"Updating {project.Name} file path from {project.Filepath} to {revisedProject.Filepath}");
                            currentProjects.Add(revisedProject.ProjectId, revisedProject);
                        }
                    }

                    // Swaps in the checked set of projects as the new registry.
                    ImmutableInterlocked.Update(ref _projectsById, d => d.Clear().AddRange(currentProjects));
                }
                else
                {
                    _logger.LogWarning($"Failed to deserialize project registry file from: {contents}");
                    ImmutableInterlocked.Update(ref _projectsById, d => d.Clear());
                }
            }
            else
            {
                // With no registry file, the in-memory registry is emptied.
                _logger.LogWarning($"Failed to find project registry file: {_currentPath}");
                ImmutableInterlocked.Update(ref _projectsById, d => d.Clear());
            }
        }
    }

    private async Task<LocalStorageInfo> GetProjectFromCurrentProjectRoot(LocalStorageInfo project)
    {
        var filepath = await GetProjectFilePath(project.ProjectId, project.Name);
        // Checks `<user maps>/<user id>/<id>/<name>.hmdb` and returns a copy with that path if the
        // file exists.
        if (IOFile.Exists((string)filepath))
        {
            return project with { Filepath = (string)filepath };
        }

        return null;
    }

    private async Task<DirectoryPath> GetUserMapsRoot()
    {
        // The root is per user: the special maps path combined with the active user's id.
        var userMaps = _mirusPaths.GetSpecialPath(MirusPaths.SpecialPath.UserMaps);
        var user = await _accountManager.GetActiveUserInfo();
        return userMaps.Combine(user.Id);
    }

    private async Task<bool> UpdateSummaryFilePath()
    {
        var oldPath = _currentPath;
        var user = await _accountManager.GetActiveUserInfo();
        // For user "u1" this gives `<User special path>/u1-db.json`.
        _currentPath = (string)_mirusPaths.GetSpecialPath(MirusPaths.SpecialPath.User).CombineWithFilePath(user.Id + "-db.json");

        // Returns true after an account switch, which makes `LoadFromFile` reload.
        return _currentPath != oldPath;
    }

    /// <summary>
    /// Only empties the cache and does not rescan. The next `FetchAvailableCloudProjects` refills
    /// it.
    /// </summary>
    private void AccountManager_ActiveLicenseChanged(object sender, AsyncEventArgs asyncEventArgs)
    {
        // clear cached cloud projects
        ImmutableInterlocked.Update(ref _cachedCloudProjects, l => l.Clear());
    }
}
