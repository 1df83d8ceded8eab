using Microsoft.Extensions.Logging;

using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;

namespace DorneBex.DataSync.Template;

/// <summary>
///     Dynamic environment version of a template that can load the stored template back into
///     a local or live environment to make use of or to sync as the main DataSync project,
///     as needed
/// </summary>
public class ProjectTemplateDatabase : ITemplateStorage, IDisposable
{
    /// <summary>
    /// Backing store for every ITemplateStorage member below. It lives in a temporary file created
    /// by LoadProjectTemplate.
    /// </summary>
    private readonly DataStorage _templateStorage;

    /// <summary>
    ///     Creates a new way to access a template as a DataSync database with a path and logger
    /// </summary>
    /// <param name="filepath">The path to the json template file</param>
    /// <param name="logger">The logger for the storage</param>
    public ProjectTemplateDatabase(string filepath, ILogger logger)
    {
        FilePath = filepath;
        Logger = logger;
        _templateStorage = new(logger);
    }

    /// <summary>
    ///     Gets the local file path containing the template.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    ///     Gets the logger being used by the storage
    /// </summary>
    public ILogger Logger { get; }

    /// <summary>
    /// The cache fixups keep this owner id as is. Any other owner id is cleared.
    /// </summary>
    internal const string TemplateUserId = "template_user";

    /// <summary>
    /// Used as the storage user for temporary template databases, so its id matches the owner id
    /// the fixups keep.
    /// </summary>
    internal static ProjectUserEntity TemplateUser { get; } = new(TemplateUserId, "", "", Role.Owner.ToString());

    /// <summary>
    ///     Convenience method for opening and loading a template from disk and into the local storage
    /// </summary>
    /// <returns></returns>
    public async Task Open()
    {
        // The whole file is read before deserializing. A missing file throws here, before any
        // temporary database is created.
        string serialized = await File.ReadAllTextAsync(FilePath).ConfigureAwait(false);
        ProjectTemplate template = ProjectTemplate.Deserialize(serialized);

        await LoadProjectTemplate(template);
    }

    /// <summary>
    ///     Loads and datasyncs a given project template into local storage for accessing
    /// </summary>
    /// <param name="template">The project template to load</param>
    public async Task LoadProjectTemplate(ProjectTemplate template)
    {
        // Put the storage in a temporary file
        string folder = Path.Combine(Path.GetTempPath(), "UintaTemplates");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // The random segment gives each load its own file, so several templates with the same name
        // can be open at once.
        string path = Path.Combine(folder, template.TemplateInfo.Name + '_' + Path.GetRandomFileName() + ".db");

        // This is only reached if the random name collides with an existing file.
        if (File.Exists(path))
        {
            try
            {
                Logger.LogInformation("Overwriting previous template database to open " + template.TemplateInfo.Name);
                File.Delete(path);
            }
            catch (IOException ex)
            {
                Logger.LogWarning(ex, "Default template database is not available and may be in use.");
                // If that file cannot be deleted, one fresh random name is tried. Only IOException
                // is handled here, so other failures propagate.
                path = Path.Combine(folder, template.TemplateInfo.Name + '_' + Path.GetRandomFileName() + ".db");

                // Remove the path if somehow it already existed
                // 99.99% chance it won't, but let's be as safe as possible to prevent a mistake
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        Logger.LogDebug("Loading template into template database");

        ProjectUserEntity user = TemplateUser;
        // The template user's id is given as the storage user, matching the owner id the cache
        // fixups keep.
        var info = new LocalStorageInfo(
            template.TemplateInfo.Name,
            "",
            "",
            true,
            path,
            user.Id,
            "",
            0,
            null,
            new Uri("https://localhost"),
            null,
            null,
            false,
            null,
            null,
            null,
            null
        );

        await _templateStorage.Create(info, user, template, false);
    }

    /// <summary>
    ///     Loads a project template into a given storage
    /// </summary>
    /// <remarks>
    ///     This method does not track project template state. Use a <see cref="ProjectTemplateDatabase" />
    ///     to use a managed environment, such as the storage backend of a DataSync project
    /// </remarks>
    /// <param name="template">The project template to load</param>
    /// <param name="dataStorage">The storage to load the template into</param>
    /// <param name="ensureTemplateObjectsAreCached">Whether or not to ensure template objects are cached in the given template storage</param>
    /// <returns>An initialized project template cache representing the updated state of the project template</returns>
    public static async Task<ProjectTemplateCache> LoadProjectTemplate(
        ProjectTemplate template,
        IDataStorage dataStorage,
        bool ensureTemplateObjectsAreCached = true
    )
    {
        IDataStorage storage = dataStorage;

        // The target storage must already be opened. The template is written into it, not into a
        // new file.
        if (storage.ActiveDatabasePath == null)
        {
            throw new InvalidOperationException("Storage must be opened to a valid path before a template can be loaded");
        }

        // The cache is built first, so duplicate ids or unresolved references throw before
        // anything is written.
        var cache = new ProjectTemplateCache(template);
        try
        {
            // The storage must implement ITransactionalStorage, or the cast throws
            // InvalidCastException. All upserts run in one transaction.
            await ((ITransactionalStorage)storage).DoInTransaction(async _ =>
            {
                // Change application order can't put record types, traits, and links back in original order,
                //  so do them individually. TemplateData is already in any order it feels like

                // The correct order for user defined objects is:
                //  Sorted RecordTypes -> Traits -> RecordTypeTraits/Links -> TemplateData
                await storage.Upsert(cache.SortedForms);
                // Traits follow the forms they relate to. Links follow both because each refers to
                // a trait and a form.
                await storage.Upsert(cache.TraitDictionary.Values);
                await storage.Upsert(cache.RecordTypeTraitDictionary.Values);

                // The upsert is skipped when there is no template data.
                if (cache.TemplateDataDictionary.Count > 0) await storage.Upsert(cache.TemplateDataDictionary.Values);
            }, CancellationToken.None);
        }
        catch (SQLiteException ex)
        {
            // Only SQLite failures are logged here. They are rethrown with their stack intact, and
            // other exceptions pass through unlogged.
            storage.Logger.LogError(ex, $"Failed to upsert project template: {ex.SqliteErrorCode} {ex.SqliteMessage}");
            throw;
        }

        // Caching runs only after the transaction succeeds, and only for storages that keep a
        // cache.
        if (ensureTemplateObjectsAreCached && storage is ICachedDataStorage cachedStorage)
        {
            EnsureTemplateObjectsAreCached(template, cache, cachedStorage);
        }

        // The template info is saved outside the transaction, so the objects stay written if this
        // call fails.
        await storage.SaveSettingAsync("template_info", null, template.TemplateInfo, SettingType.Project);

        return cache;
    }

    /// <summary>
    ///     Ensure objects in the store are cached in the template storage in case we're working from another context
    /// </summary>
    /// <remarks>
    ///     Cached objects are pulled from the DataSync environment when loading a template
    ///     that already has objects stored in it from other DataSync actions like project builders
    /// </remarks>
    private static void EnsureTemplateObjectsAreCached(
        ProjectTemplate template,
        ProjectTemplateCache cache,
        ICachedDataStorage storage)
    {
        // Keep our original values in the lookup in case something references the same
        // objects across the template but storage uses different instances than are in the template.
        foreach (RecordType recordType in template.RecordTypes)
        {
            // The cache was built from this same template, so every id looked up here is present.
            // An inactive form takes the cache copy's values. The template's instance is then
            // tracked in its place and the copy is no longer tracked.
            if (!recordType.IsActive)
            {
                RecordType toCache = cache.RecordTypeDictionary[recordType.Id];
                recordType.Update(toCache.ToEntity(null), storage);
                storage.Cache.TrackDomainObject(recordType, storage);
                storage.StopTracking(toCache);
            }
        }

        foreach (RecordTypeTrait recordTypeTrait in template.RecordTraits)
        {
            // A link whose trait and form are active, and which is active itself, is left alone.
            if (recordTypeTrait.IsActive && recordTypeTrait.Trait?.IsActive == true && recordTypeTrait.RecordType?.IsActive == true)
            {
                continue;
            }

            RecordType recordType = cache.RecordTypeDictionary[recordTypeTrait.RecordTypeId];
            if (recordTypeTrait.RecordType == null)
            {
                // A missing navigation is filled with the cache instance. An existing inactive one
                // is updated in place, so other references to it see the same values.
                recordTypeTrait.InternalRecordType = recordType;
            }
            else if (!recordTypeTrait.RecordType.IsActive)
            {
                // Update the record type in the template trait with our record type values to keep them in sync
                recordTypeTrait.RecordType.Update(recordType.ToEntity(null), storage);
                storage.Cache.TrackDomainObject(recordTypeTrait.RecordType, storage);
            }

            Trait trait = cache.TraitDictionary[recordTypeTrait.TraitId];
            if (recordTypeTrait.Trait == null)
            {
                recordTypeTrait.InternalTrait = trait;
            }
            else if (!recordTypeTrait.Trait.IsActive)
            {
                // Update the trait in the template trait with our trait values to keep them in sync
                recordTypeTrait.Trait.Update(trait.ToEntity(null), storage);
                storage.Cache.TrackDomainObject(recordTypeTrait.Trait, storage);
            }

            // The link itself is always updated from the cache copy and tracked, whichever
            // branches ran above.
            RecordTypeTrait rtt = cache.RecordTypeTraitDictionary[recordTypeTrait.Id];
            recordTypeTrait.Update(rtt.ToEntity(null), storage);
            storage.Cache.TrackDomainObject(recordTypeTrait, storage);
        }
    }

    /// <inheritdoc />
    public Task<string[]> GetProjectHierarchy() => _templateStorage.GetProjectHierarchy();

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes() => _templateStorage.GetRootRecordTypes();

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType) => _templateStorage.GetRecordTypeTraits(recordType);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query) => _templateStorage.GetRecordTypeTraits(query);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query) => _templateStorage.GetTemplateData(query);

    /// <inheritdoc />
    public Task Insert<T>(T data) where T : UintaObject => _templateStorage.Insert(data);

    /// <inheritdoc />
    public Task Update<T>(T data) where T : UintaObject => _templateStorage.Update(data);

    /// <inheritdoc />
    public Task Delete<T>(T data) where T : UintaObject => _templateStorage.Delete(data);

    /// <inheritdoc />
    public Task<T?> LookupAsync<T>(string id) where T : UintaObject => _templateStorage.LookupAsync<T>(id);

    /// <inheritdoc />
    public Task<T?> LookupReservedAsync<T>(string reservedName) where T : UintaObject => _templateStorage.LookupReservedAsync<T>(reservedName);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType) => _templateStorage.GetTraits(recordType);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<Trait>> GetTraits(string recordTypeId) => _templateStorage.GetTraits(recordTypeId);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData) => _templateStorage.GetTraits(queryData);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false) => _templateStorage.GetChildRecordTypes(recordType, recurse);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false) => _templateStorage.GetChildRecordTypes(recordTypeId, recurse);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType) => _templateStorage.GetLeafRecordTypes(recordType);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType) => _templateStorage.GetChildRecordTypesWithRelationship(recordType, relatedRecordType);

    /// <inheritdoc />
    public Task<IReadOnlyList<RecordType>> GetRecordTypes() => _templateStorage.GetRecordTypes();

    /// <inheritdoc />
    public Task<bool> HasData(RecordTypeTrait recordTypeTrait) => _templateStorage.HasData(recordTypeTrait);

    /// <inheritdoc />
    public Task<bool> HasData(Trait trait, string? recordTypeId = null) => _templateStorage.HasData(trait, recordTypeId);

    /// <inheritdoc />
    public Task<bool> HasData(RecordType recordType, bool recordsOnly = false) => _templateStorage.HasData(recordType, recordsOnly);

    /// <inheritdoc />
    public Task<bool> IsDescendent(RecordType recordType, string recordTypeId) => _templateStorage.IsDescendent(recordType, recordTypeId);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType) => _templateStorage.GetRelatedRecordTypes(recordType);

    /// <inheritdoc />
    public Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType) => _templateStorage.GetExternalRelationships(recordType);

    /// <inheritdoc />
    public Task<(IReadOnlyList<RecordType>, IReadOnlyList<RecordTypeTrait>)> GetRelationships(RecordType recordType) => _templateStorage.GetRelationships(recordType);

    /// <inheritdoc />
    public IDataStorage GetDataStorage() => _templateStorage.GetDataStorage();

    /// <inheritdoc />
    public Task<ProjectTemplate> ExportTemplate(CancellationToken? cancellationToken = null) => _templateStorage.ExportTemplate(cancellationToken);

    /// <inheritdoc />
    public event EventHandler<DataObjectChangedEventArgs>? DataChanged
    {
        // Handlers are registered on the inner storage directly, and this class keeps no list of
        // its own.
        add => _templateStorage.DataChanged += value;
        remove => _templateStorage.DataChanged -= value;
    }

    /// <inheritdoc />
    public DateTime LastLocalChange => _templateStorage.LastLocalChange;

    /// <summary>
    ///     Saves the template to the default file location in the project directory and returns the
    ///     serialized content.
    /// </summary>
    public async Task<string> Save()
    {
        // Exports the temporary database rather than the text originally loaded, so changes made
        // through this class are saved. The file at FilePath is overwritten.
        string serialized = (await _templateStorage.ExportTemplate()).Serialize(Formatting.Indented);
        await File.WriteAllTextAsync(FilePath, serialized);

        return serialized;
    }

    /// <summary>
    ///     Releases any file resources associated, cleans up, and disposes
    /// </summary>
    public void Close()
    {
        // The path is read before closing, and the file is deleted only after the storage has been
        // closed.
        string? path = _templateStorage.ActiveDatabasePath;
        _templateStorage.Close();

        // A storage that was never opened has no path, so nothing is deleted.
        if (path != null)
        {
            try
            {
                Logger.LogDebug("Deleting " + path);
                File.Delete(path);
            }
            catch (IOException ex)
            {
                // A failed delete is only logged and the temporary file is left behind. Only
                // IOException is caught.
                Logger.LogWarning(ex, "Failed to cleanup temporary project template");
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Close runs first, so the temporary file is removed before the storage is disposed.
        Close();
        _templateStorage.Dispose();
    }
}
