/*
 * Keeps traits as JSON files in a per-user Traits directory and answers map queries through the
 * project registry, announcing trait saves, trait deletions and map switches through one weak
 * event manager. A FileSystemWatcher on that directory turns files created or changed by others
 * into TraitSaved events. Names of files this instance is writing sit in a shared immutable list,
 * and the watcher handlers skip them while the write lasts. Registry entries are mapped to
 * SystemMapInfo or SystemCloudMapInfo according to their storage kind, and Dispose stops the
 * watcher.
 */
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Map;
using static ELBELIA.Alta.MirusPaths;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.DataSync.IO;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Storage.DataSync;

public sealed class DataSyncSystemStorage : ISystemStorage, IDisposable
{
    /// <summary>
    /// Appended to a trait's name by MigrateTrait when a file for that name already exists.
    /// </summary>
    public const string DuplicateTraitFilePostFix = "-Duplicate";
    private const string TraitFileExtension = ".json";
    private const string TraitFileFilter = "*.json";
    private const string TraitStorageDirectoryName = "Traits";
    /// <summary>
    /// All three events share this manager, and each is raised by passing its event name to
    /// InvokeAsync.
    /// </summary>
    private readonly WeakEventManager _eventManager = new();
    private readonly FileSystemWatcher _fileSystemWatcher;
    private readonly ILogger<DataSyncSystemStorage> _logger;
    private readonly IProjectRegistry _projectRegistry;
    /// <summary>
    /// Holds bare file names, not full paths. It is replaced through ImmutableInterlocked, so the
    /// watcher's threads read a consistent snapshot without a lock. Two saves of the same trait add
    /// the name twice, and it stays listed until both have removed their copy.
    /// </summary>
    private ImmutableList<string> _filesBeingSaved = ImmutableList<string>.Empty;

    public DataSyncSystemStorage(
        IProjectRegistry projectRegistry,
        IMirusPathsProvider mirusPathsProvider,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(mirusPathsProvider);

        _projectRegistry = projectRegistry ?? throw new ArgumentNullException(nameof(projectRegistry));
        _logger = loggerFactory.CreateLogger<DataSyncSystemStorage>();
        TraitStorageDirectory = mirusPathsProvider.Current
                                                  .GetSpecialPath(SpecialPath.User)
                                                  .Combine(TraitStorageDirectoryName);
        // The directory is ensured before the watcher is built, because FileSystemWatcher's
        // constructor rejects a path that does not exist.
        TraitStorageDirectory.Touch();
        _fileSystemWatcher = new FileSystemWatcher(TraitStorageDirectory, TraitFileFilter);
        _fileSystemWatcher.Created += WhenTraitFileCreated;
        _fileSystemWatcher.Changed += WhenTraitFileChanged;
        // Raising is switched on only after both handlers are attached, so no early event is lost
        // to an unwired handler.
        _fileSystemWatcher.EnableRaisingEvents = true;
    }

    public DirectoryPath TraitStorageDirectory { get; }

    public event EventHandler<AsyncEventArgs>? CurrentMapChanged
    {
        add => _eventManager.AddEventHandler(value);
        remove => _eventManager.RemoveEventHandler(value);
    }

    /// <summary>
    /// Only notifies CurrentMapChanged subscribers, with no event data. Neither argument is kept by
    /// this class.
    /// </summary>
    public async Task SetCurrentMap(MapProjectIdentifier mapProjectIdentifier, SubMapIdentifier subMapName)
    {
        await _eventManager.InvokeAsync(this, nameof(CurrentMapChanged));
    }

    public Task<ActiveMapInfo?> GetActiveMapInfo()
    {
        return Task.FromResult<ActiveMapInfo?>(null);
    }

    public void Dispose()
    {
        _fileSystemWatcher.Dispose();
    }

    public event EventHandler<TraitSavedEventArgs>? TraitSaved
    {
        add => _eventManager.AddEventHandler(value);
        remove => _eventManager.RemoveEventHandler(value);
    }

    public event EventHandler<TraitDeletedEventArgs>? TraitDeleted
    {
        add => _eventManager.AddEventHandler(value);
        remove => _eventManager.RemoveEventHandler(value);
    }

    /// <summary>
    /// The trait name maps straight to "&lt;name&gt;.json". A missing file or text that fails to
    /// deserialize gives null, while read errors propagate to the caller.
    /// </summary>
    public async Task<Trait?> GetTrait(string traitName)
    {
        var filePath = GetFilePathForTrait(traitName);

        if (!filePath.Exists)
        {
            return null;
        }

        var text = await File.ReadAllTextAsync(filePath);

        return Trait.TryDeserialize(text, _logger, out var trait) ? trait : null;
    }

    public Task SaveTrait(Trait trait)
    {
        ArgumentNullException.ThrowIfNull(trait);

        return SerializeTraitToFile(trait);
    }

    public async Task<IReadOnlyList<Trait>> GetAllTraits()
    {
        // Reads each top-level *.json file in turn. Files that fail to deserialize become null and
        // are dropped by OfType, so the result can be shorter than the file count.
        return await TraitStorageDirectory.GetFiles(TraitFileFilter, SearchOption.TopDirectoryOnly)
                                          .ToAsyncEnumerable()
                                          .SelectAwait(async f =>
                                          {
                                              var text = await File.ReadAllTextAsync(f);

                                              return Trait.TryDeserialize(text, _logger, out var trait)
                                                  ? trait
                                                  : null;
                                          })
                                          .OfType<Trait>()
                                          .ToListAsync();
    }

    public async Task DeleteTrait(string traitName)
    {
        var filePath = GetFilePathForTrait(traitName);

        // TraitDeleted is raised only after Delete returns, so a throwing Delete raises no event.
        filePath.Delete();

        await _eventManager.InvokeAsync(this, nameof(TraitDeleted), new TraitDeletedEventArgs(traitName));
    }

    public async Task<SystemMapInfo> GetMap(MapProjectIdentifier mapProjectIdentifier)
    {
        // An empty or blank Id is rejected before the registry is asked. If the registry finds no
        // project, ConvertToSystemMapInfo receives null and returns null.
        if (string.IsNullOrWhiteSpace(mapProjectIdentifier.Id))
        {
            throw new ArgumentException("Map identifier cannot be null or whitespace.",
                nameof(mapProjectIdentifier));
        }

        var match = await _projectRegistry.FindProject(mapProjectIdentifier);

        return ConvertToSystemMapInfo(match);
    }

    /// <summary>
    /// Returns null for a missing file, and the callers then fall back to DateTime.Now as the
    /// creation date.
    /// </summary>
    private DateTime? GetFileCreationTime(LocalStorageInfo match)
    {
        var filePath = new FilePath(match.Filepath);

        if (!filePath.Exists)
        {
            return null;
        }

        var fileInfo = new FileInfo(filePath);

        return fileInfo.CreationTime;
    }

    public async Task<IReadOnlyList<SystemMapInfo>> GetAllMaps()
    {
        var localProjects = await _projectRegistry.GetProjects(new ProjectListOptions(true, false));

        // Entries that convert to null are dropped by OfType.
        return await localProjects.Select(ConvertToSystemMapInfo)
                                  .OfType<SystemMapInfo>()
                                  .ToListAsync();
    }

    private SystemMapInfo? ConvertToSystemMapInfo(LocalStorageInfo? match)
    {
        if (match is null)
        {
            return null;
        }

        // Arm order matters: a CloudStorageInfo matches first, takes its CreatedAt and gets false.
        // Any other non-local entry gets true and the file's creation time. A local entry becomes
        // a plain SystemMapInfo.
        return match switch
        {
            CloudStorageInfo cloudStorageInfo
                => new SystemCloudMapInfo(new MapProjectIdentifier(match.Name!, match.ProjectId),
                    false,
                    null,
                    (MapCreationDate)cloudStorageInfo.CreatedAt),
            { IsLocal: false } => new SystemCloudMapInfo(new MapProjectIdentifier(match.Name!, match.ProjectId),
                true,
                null,
                (MapCreationDate)(GetFileCreationTime(match) ?? DateTime.Now)),
            _ => new SystemMapInfo(new MapProjectIdentifier(match.Name!, match.ProjectId),
                null,
                (MapCreationDate)(GetFileCreationTime(match) ?? DateTime.Now))
        };
    }

    #region Trait Serializing

    private async Task SerializeTraitToFile(Trait trait, FilePath? pathOverride = null)
    {
        ArgumentNullException.ThrowIfNull(trait);

        var filePath = pathOverride ?? GetFilePathForTrait(trait);

        try
        {
            // The name is registered before the file is opened, so the Created and Changed events
            // caused by this write are ignored. The finally block unregisters it even when the
            // save fails.
            ImmutableInterlocked.Update(ref _filesBeingSaved, l => l.Add(filePath.Name));
            TraitStorageDirectory.Touch();
            // FileMode.Create truncates an existing file, and FileShare.ReadWrite lets
            // DetectTraitChange open the file while it is being written.
            await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            await using var writer = new StreamWriter(fileStream);

            await writer.WriteAsync(trait.Serialize());
            // Disposing here flushes the writer before TraitSaved is raised, so subscribers that
            // read the file see the whole content.
            await writer.DisposeAsync();
            await _eventManager.InvokeAsync(this, nameof(TraitSaved), new TraitSavedEventArgs(trait));
        }
        catch (Exception ex)
        {
            // Every failure is wrapped here, including an exception thrown by a TraitSaved
            // subscriber.
            throw new TraitException("The trait could not be saved", ex);
        }
        finally
        {
            ImmutableInterlocked.Update(ref _filesBeingSaved, l => l.Remove(filePath.Name));
        }
    }

    private void WhenTraitFileChanged(object sender, FileSystemEventArgs e)
    {
        // e.Name is relative to the watched directory, so it matches the bare names stored by
        // SerializeTraitToFile.
        if (string.IsNullOrEmpty(e.Name) || _filesBeingSaved.Contains(e.Name))
        {
            return;
        }

        // The read runs without blocking the watcher's thread. DetectTraitChange handles its own
        // exceptions.
        DetectTraitChange(new FilePath(e.FullPath)).SafeFireAndForget();
    }

    private void WhenTraitFileCreated(object sender, FileSystemEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Name) || _filesBeingSaved.Contains(e.Name))
        {
            return;
        }

        DetectTraitChange(new FilePath(e.FullPath)).SafeFireAndForget();
    }

    /// <summary>
    /// One external edit can raise several Changed events, so TraitSaved may fire more than once
    /// for the same content.
    /// </summary>
    private async Task DetectTraitChange(FilePath filePath)
    {
        try
        {
            await using var fileStream = new FileStream(filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            using var reader = new StreamReader(fileStream);

            var text = await reader.ReadToEndAsync();

            if (Trait.TryDeserialize(text, _logger, out var trait))
            {
                await _eventManager.InvokeAsync(this, nameof(TraitSaved), new TraitSavedEventArgs(trait));
            }
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) == 32)
        {
            // ERROR_SHARING_VIOLATION
            // Do nothing!
        }
        catch (Exception ex)
        {
            // Any other failure, such as a parse error or a vanished file, is only logged, because
            // no caller awaits this task.
            _logger.LogWarning(ex, "Failed to parse changed trait file {FilePath}", filePath);
        }
    }

    #endregion

    #region File Path Generation

    private FilePath GetFilePathForTrait(Trait trait)
    {
        return GetFilePathForTrait(trait.Name);
    }

    private FilePath GetFilePathForTrait(string traitName)
    {
        // The name is used unescaped, so the trait "Speed" maps to Traits/Speed.json.
        var fileName = traitName + TraitFileExtension;

        return TraitStorageDirectory.CombineWithFilePath(fileName);
    }

    #endregion

    public Task DeleteMap(MapProjectIdentifier mapProjectIdentifier)
    {
        // Only removes the project from the registry; trait files are not touched.
        return _projectRegistry.RemoveProject(mapProjectIdentifier);
    }

    /// <summary>
    /// For the trait "Speed", an existing Speed.json redirects the write to the name
    /// "Speed-Duplicate". If that target also exists, nothing is written and no event is raised.
    /// </summary>
    public async Task MigrateTrait(Trait trait)
    {
        var filePath = GetFilePathForTrait(trait);

        if (filePath.Exists)
        {
            filePath = filePath.WithName(trait.Name + DuplicateTraitFilePostFix);
        }

        if (!filePath.Exists)
        {
            await SerializeTraitToFile(trait, filePath);
        }
    }
}
