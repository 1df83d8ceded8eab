/*
 * Creates and opens map storage files, either purely local or backed by a cloud project, and
 * records each one in the project registry. CreateMap resolves a file path, creates the cloud
 * project if one is needed, and creates the local database. It then runs the request's callback
 * and every registered creation interceptor. If a step fails, it removes the file and the cloud
 * project, and the folder is deleted whenever it holds no files. OpenMap finds the map in the
 * registry, downloads cloud-only maps into a local file or opens local ones in place, then runs
 * the open interceptors. Interceptor lists are immutable and swapped atomically, so a registration
 * never disturbs a call already enumerating an earlier list.
 */
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using Progress = DorneBex.Mvvm.Progress;

namespace ELBELIA.Alta.Storage.DataSync;
public sealed class SynchronizableMapStorageFactory
{
    private readonly IAccountManager _accountManager;
    private readonly IAuthorizationTokenProvider _authorizationTokenProvider;
    private readonly ICloudProjectManager _cloudProjectManager;
    private readonly ILogger<SynchronizableMapStorageFactory> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IProjectRegistry _projectRegistry;

    /// <summary>
    /// Run after the database exists and after the request's OnMapCreated callback, each with its
    /// own slice of the map progress.
    /// </summary>
    private ImmutableList<Func<GeoMapStorage, IProgressNotifier, Task>> _creationInterceptors = ImmutableList<Func<GeoMapStorage, IProgressNotifier, Task>>.Empty;
    /// <summary>
    /// Run in registration order on every storage OpenMap returns, all sharing the request's
    /// notifier; one that throws makes OpenMap dispose the storage.
    /// </summary>
    private ImmutableList<Func<GeoMapStorage, IProgressNotifier, Task>> _openInterceptors = ImmutableList<Func<GeoMapStorage, IProgressNotifier, Task>>.Empty;
    public SynchronizableMapStorageFactory(IAccountManager accountManager, IAuthorizationTokenProvider authorizationTokenProvider, ICloudProjectManager cloudProjectManager, IProjectRegistry projectRegistry, ILoggerFactory loggerFactory)
    {
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _authorizationTokenProvider = authorizationTokenProvider ?? throw new ArgumentNullException(nameof(authorizationTokenProvider));
        _cloudProjectManager = cloudProjectManager ?? throw new ArgumentNullException(nameof(cloudProjectManager));
        _projectRegistry = projectRegistry ?? throw new ArgumentNullException(nameof(projectRegistry));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<SynchronizableMapStorageFactory>();
    }

    public async Task<MapProjectIdentifier> CreateMap(CreateMapRequest createMapRequest)
    {
        // Creating requires the writer role, whereas OpenMap asks only for viewer.
        IProjectUser user = await _accountManager.GetActiveUserInfo(Role.Writer);
        FilePath filepath = await _projectRegistry.GetProjectFilePath(createMapRequest.ProjectId, createMapRequest.MapInfo.Name);
        // A registry path without the extension gets it added or swapped, so a map named Survey
        // ends up as Survey.hmdb.
        if (!filepath.HasExtension(".hmdb"))
        {
            filepath = filepath.ChangeExtension(".hmdb");
        }

        // Thrown before the try below, so an existing file is never removed by the failure
        // cleanup.
        if (filepath.Exists)
        {
            throw new IOException($"A map file already exists at path {filepath}");
        }

        // Makes sure the folder exists; the finally block removes it again if it ends up holding
        // no files.
        filepath.Parent.Touch();

        IProgressNotifier progressNotifier = createMapRequest.ProgressNotifier ?? new NoOpProgressNotifier();
        using ProgressSplitter progressSplitter = new(progressNotifier);

        try
        {
            // Thirty percent of the caller's progress covers project and database creation, and
            // seventy percent covers the callbacks.
            IProgressNotifier projectNotifier = progressSplitter.Split(0.3);
            IProgressNotifier mapNotifier = progressSplitter.Split(0.7);

            LocalStorageInfo mapInfo;
            if (createMapRequest is CreateCloudMapRequest cloudRequest)
            {
                // Only cloud maps need a license; its subscription id goes into the storage info
                // and the cloud project.
                DorneBex.Licensing.Model.LicenseAssignment licenseAssignment = await GetActiveLicenseAssignment();
                mapInfo = new LocalStorageInfo(cloudRequest.MapInfo.Name, licenseAssignment.SubscriptionId, cloudRequest.ProjectId, false, filepath, user.Id, MirusMaterialTheme.PrimaryBrush.Color.ToString(), 249, "/", _authorizationTokenProvider.BackendUri, null);
            }
            else
            {
                mapInfo = new LocalStorageInfo(createMapRequest.MapInfo.Name, string.Empty, createMapRequest.ProjectId, true, filepath, user.Id, MirusMaterialTheme.PrimaryBrush.Color.ToString(), 249, "/", null, null);
            }
            
            if (!mapInfo.IsLocal)
            {
                _logger.LogInformation("Creating cloud map");
                projectNotifier.UpdateStatusWithEllipsis(Properties.Resource.Creating_cloud_project);

                CreateProjectRequest createRequest = new(mapInfo.ProjectId, mapInfo.Name, mapInfo.Color ?? MirusMaterialTheme.PrimaryBrush.Color.ToString(), mapInfo.Icon ?? 249, "/", mapInfo.SubscriptionId);
                createRequest.MetaData = MirusCloudProjectMetaData.GetSerializedCloudMapMetaData(createMapRequest.MapInfo);

                await _cloudProjectManager.CreateProject(createRequest);

                // Cloud map needs to know the project start date for managing the limited storage window
                var cloudProject = await _cloudProjectManager.GetProject(createRequest.Id);
                // Switching mapInfo to CloudStorageInfo is what makes the inner catch delete the
                // remote project. A null project falls back to the current time as its creation
                // date.
                mapInfo = new CloudStorageInfo(createRequest.Id, createRequest.Name, mapInfo.SubscriptionId, Role.Writer, createRequest.Color, createRequest.Icon, createRequest.Path, _authorizationTokenProvider.BackendUri, cloudProject?.CreatedAt ?? DateTimeOffset.Now, createRequest.MetaData)
                {
                    Filepath = filepath,
                    UserId = user.Id,
                    Mode = null
                };

                // This is half of the project share; the other half completes once the local
                // database exists.
                projectNotifier.UpdateProgress(Progress.FromPercentage(50));
            }
            try
            {
                projectNotifier.UpdateStatusWithEllipsis(Properties.Resource.Creating_map_project);
                using GeoMapStorage geoMapStorage = await GeoMapStorage.CreateLocal(mapInfo, user, _authorizationTokenProvider, _loggerFactory);
                await geoMapStorage.UpdateMapInfo(createMapRequest.MapInfo);
                projectNotifier.UpdateProgress(Progress.Complete);

                var interceptSplitter = new ProgressSplitter(mapNotifier);
                IProgressNotifier createdNotifier = interceptSplitter.Split();
                // Select is deferred, so each interceptor's slice is split off only when the loop
                // below reaches it, after OnMapCreated has run. _creationInterceptors is read once
                // here, so interceptors added meanwhile do not run.
                var tasks = _creationInterceptors
                    .Select(interceptor => (interceptor, interceptNotifier: interceptSplitter.Split()));

                // The request callback's slice is completed whether or not a callback was
                // supplied, so progress can reach the end.
                if (createMapRequest.OnMapCreated != null)
                {
                    await createMapRequest.OnMapCreated(geoMapStorage, createdNotifier);
                    createdNotifier.UpdateProgress(Progress.Complete);
                }
                else
                {
                    createdNotifier.UpdateProgress(Progress.Complete);
                }

                // Interceptors run one after another in registration order; an exception skips the
                // rest and reaches the catch.
                foreach (var tuple in tasks)
                {
                    var interceptTask = tuple.interceptor;
                    var interceptNotifier = tuple.interceptNotifier;
                    await interceptTask(geoMapStorage, interceptNotifier);
                    interceptNotifier.UpdateProgress(Progress.Complete);
                }
            }
            catch (Exception ex)
            {
                // A failure to delete the remote project is only logged, so the original error is
                // the one rethrown.
                if (mapInfo is CloudStorageInfo)
                {
                    try
                    {
                        await _cloudProjectManager.DeleteProject(mapInfo.ProjectId);
                    }
                    catch(Exception cleanupException)
                    {
                        _logger.LogWarning(cleanupException, "Failed cloud project creation was unable to delete the project from the cloud.");
                    }
                }
                // Rethrows with the original stack trace, after which the outer catch deletes the
                // local file.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            // Registration happens only after every step succeeded, so a failed creation leaves no
            // registry entry.
            await _projectRegistry.AddOrReplaceStorageInfo(mapInfo, false);
            progressNotifier.UpdateProgress(Progress.Complete);

            return mapInfo.ToMapProjectIdentifier();
        }
        catch
        {
            filepath.TryDelete();
            throw;
        }
        finally
        {
            // This also runs on success, but then the new file keeps the folder non-empty; after a
            // failure it removes the folder that Touch created.
            if (filepath.Parent?.Exists == true && !filepath.Parent.GetFiles("*", SearchOption.AllDirectories).Any())
            {
                try
                {
                    filepath.Parent.DeleteRecursive();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Cleaning up after a map creation failure was not successful");
                }
            }
        }
    }

    /// <summary>
    /// When set, a downloaded cloud map skips pulling the template and syncing settings.
    /// </summary>
    public bool SkipSync { get; set; }

    public async Task<IGeoMapStorage> OpenMap(OpenMapRequest openMapRequest)
    {
        IProjectUser user = await _accountManager.GetActiveUserInfo(Role.Viewer);
        LocalStorageInfo? info = await _projectRegistry.FindProject(openMapRequest.Identifier.Id);
        GeoMapStorage? geoMapStorage = null;
        if (info == null) throw new ArgumentException("The map identifier does not match an existing map");

        IProgressNotifier progressNotifier = openMapRequest.ProgressNotifier ?? new NoOpProgressNotifier();

        // A registry entry still typed CloudStorageInfo means the map has no local file yet, which
        // is why download permission is required.
        if (info is CloudStorageInfo cloudInfo)
        {
            if (!openMapRequest.AllowDownload)
            {
                throw new InvalidOperationException("The map has not been downloaded from the cloud and download is not allowed");
            }
            progressNotifier.UpdateStatus(Properties.Resource.Downloading);
            var filepath = await _projectRegistry.GetProjectFilePath(cloudInfo.ProjectId, cloudInfo.ProjectName);
            filepath.Parent.Touch();
            // The new info points at the local file and is passed to AddOrReplaceStorageInfo only
            // after the download succeeds.
            info = new LocalStorageInfo(cloudInfo.Name, cloudInfo.SubscriptionId, cloudInfo.ProjectId, false, filepath, user.Id, cloudInfo.Color, cloudInfo.Icon, cloudInfo.Path, cloudInfo.ServiceUri, null);
            try
            {
                geoMapStorage = await GeoMapStorage.CreateFromCloud(info, user, _authorizationTokenProvider, _loggerFactory);
                if (!SkipSync)
                {
                    await geoMapStorage.PullTemplateAsync().ConfigureAwait(false);
                    await geoMapStorage.SyncSettings().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Disposed before the file is inspected or deleted.
                geoMapStorage?.Dispose();
                if (filepath.Exists)
                {
                    // On a failed download the file is deleted only when its database type is not
                    // StorageType.Unknown, so a file of that type already at this path is left in
                    // place.
                    var fileInfo = await DataStorageInspector.GetProjectDatabaseInfo(new FileInfo(filepath));
                    if(fileInfo.DatabaseType != StorageType.Unknown)
                    {
                        filepath.TryDelete();
                    }
                }
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            await _projectRegistry.AddOrReplaceStorageInfo(info, false);
        }
        else
        {
            // A local map opens in place, with no download or sync.
            geoMapStorage = await GeoMapStorage.Open(info, user, _authorizationTokenProvider, _loggerFactory);
        }
        try
        {
            foreach (var interceptor in _openInterceptors)
            {
                await interceptor(geoMapStorage, progressNotifier);
            }
            return geoMapStorage;
        }
        catch
        {
            // Disposal stops a failed interceptor from leaving the storage open; for a fresh
            // download the file and registry entry stay.
            geoMapStorage.Dispose();
            throw;
        }
    }

    private async Task<DorneBex.Licensing.Model.LicenseAssignment> GetActiveLicenseAssignment()
    {
        var user = await _accountManager.RefreshActiveUserAccount();
        // Read after refreshing the active account; a missing license stops cloud creation before
        // any file or project exists.
        var license = _accountManager.PrimaryLicenseManager.SelectedLicense;
        if (license == null)
        {
            throw new InvalidOperationException("Valid software license must exist to create a cloud project");
        }
        return license;
    }
    /// <summary>
    /// The compare-and-swap loop retries on contention, so concurrent registrations are never lost.
    /// </summary>
    public void InterceptMapCreation(Func<GeoMapStorage, IProgressNotifier, Task> interceptor)
    {
        ImmutableInterlocked.Update(ref _creationInterceptors, l => l.Add(interceptor));
    }

    /// <summary>
    /// The same atomic append is used for the open list; OpenMap reads the field once, when its
    /// loop starts.
    /// </summary>
    public void InterceptMapOpen(Func<GeoMapStorage, IProgressNotifier, Task> interceptor)
    {
        ImmutableInterlocked.Update(ref _openInterceptors, l => l.Add(interceptor));
    }
}
