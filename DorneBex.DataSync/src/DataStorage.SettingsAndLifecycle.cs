/*
 * Keeps settings, bulk-operation state, template export, raw SQL access and the
 * open/create/dispose lifecycle for the storage. Settings go through the synced setting table, or
 * straight into the local store when they are of the Offline type; saving a null value deletes the
 * setting, and a read with no type falls back through Global, GlobalUser and User scopes. Bulk
 * operations share one reference counter, so only the outermost start and complete raise events.
 * SetupDatabase must succeed before the SQL helpers work, since they throw while Store is null. It
 * runs a fixed order: it sets user and info, initializes the offline store, seeds the user,
 * project id, template, template info, SRID and datum, and only then flags initialization.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Http;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using SQLite;
using System.Diagnostics.CodeAnalysis;

namespace DorneBex.DataSync;

public partial class DataStorage : IDataStorage, ICachedDataStorage, ITransactionalStorage, ITemplateStorage, IDisposable, IAsyncDisposable
{
    /// <inheritdoc/>
    public async Task DeleteSetting(string primaryKey, string? secondaryKey = null, SettingType type = SettingType.Project)
    {
        await SoftReopenIfClientIsNull();
        Logger.LogInformation("Deleting setting " + primaryKey + " " + secondaryKey);
        // The entity holds no value; only its Id, built from the keys, user id and type, matters
        // here, for the delete, the event and the untracking.
        var settingToDelete = new SettingEntity(primaryKey, secondaryKey, null, CurrentUser?.Id, (int)type);
        try
        {
            // Offline settings are removed by raw SQL on the local store instead of through the
            // table's DeleteItemAsync, which every other type uses.
            if (type == SettingType.Offline)
            {
                ExecuteNonQuery("delete from uinta_setting where id = $id", new Dictionary<string, object> { { "$id", settingToDelete.Id } });
            }
            else
            {
                await SettingTable.DeleteItemAsync(settingToDelete);    
            }
        }
        catch (Exception e)
        {

            // An InvalidOperationException whose message contains "not in" is taken as already
            // deleted, so execution falls through and still raises the delete event and stops
            // tracking; any other error is rethrown and skips both.
            if (e is InvalidOperationException && e.Message.Contains("not in"))
            {
                Logger.LogWarning(e, "Failed to delete " + primaryKey + " setting. Assuming it's already been deleted");
            }
            else
            {
                Logger.LogError(e, "Failed to delete " + primaryKey + " setting");
                throw;
            }
        }

        // The event is raised before tracking stops, so handlers still see the setting as tracked.
        var setting = new Setting(settingToDelete, this);
        await RaiseDataDeleted(setting);
        StopTracking(settingToDelete.EntityType!, settingToDelete.Id!, true);
    }

    /// <inheritdoc/>
    public async Task SaveSettingAsync<T>(string primaryKey, string? secondaryKey, T? value, SettingType type = SettingType.Project)
    {
        await SoftReopenIfClientIsNull();

        // A non-null value is stored; a null value falls to the else branch and deletes the
        // setting with the same keys and type.
        if (value != null)
        {
            var setting = new Setting(primaryKey, secondaryKey, value, CurrentUser, type);
            if (type == SettingType.Offline)
            {

                // Offline settings skip insert/update logic: the entity is serialized and upserted
                // directly. If serialization yields something other than a JObject, nothing is
                // stored and no error is raised.
                var token = DataSyncClient.Serializer.Serialize(setting!.Entity, null);
                if (token is JObject jObject)
                {
                    await Store.UpsertAsync(SettingTable.TableName, [jObject], true);
                }
            }
            else
            {
                // Looking up the Id derived from the keys, user and type decides between Insert
                // and Update.
                var previouslyInserted = await LookupAsync<Setting>(setting!.Id);
                if (previouslyInserted == null)
                {
                    await Insert(setting);
                }
                else
                {
                    Logger.LogDebug($"Updating {primaryKey}. Previous: {previouslyInserted.Entity.Value} New: {value}");
                    // The new Setting gets its LocalCreated and OwnedById from the stored copy, so
                    // an update keeps the original creation time and owner instead of the values
                    // the fresh object was built with.
                    setting = setting with { LocalCreated = previouslyInserted.Entity.LocalCreated, OwnedById = previouslyInserted.Entity.OwnedById };
                    await Update(setting);
                }
            }
        }
        else
        {
            // A null value deletes the setting. The delete uses the type that was passed in.
            await DeleteSetting(primaryKey, secondaryKey, type);
        }
    }

    /// <inheritdoc/>
    [return: MaybeNull]
    public async Task<T?> GetSetting<T>(string key, string? secondaryKey = null, SettingType? type = SettingType.Project)
    {
        var setting = await GetSetting(key, secondaryKey, type);
        // A missing setting gives default(T), for example null for a class or 0 for int, not an
        // exception.
        return setting == null ? default : setting.GetValue<T>();
    }

    public async Task<Setting?> GetSetting(string key, string? secondaryKey, SettingType? type)
    {
        await SoftReopenIfClientIsNull();
        // Default to project setting
        // Could be project/user/global
        var settingId = SettingEntity.CreateId(key, secondaryKey, (int?)type, CurrentUser?.Id);
        // When SettingTable is null the first lookup gives null instead of throwing.
        var entity = SettingTable != null ? (await SettingTable.GetItemAsync(settingId)) : null;

        // Apparently they set something when the user type is default, so we're going to work around that by checking
        // each time they check based on top level priority.
        if (entity == null && type == null)
        {
            settingId = SettingEntity.CreateId(key, secondaryKey, (int)SettingType.Global, CurrentUser?.Id);
            entity = await SettingTable.GetItemAsync(settingId);

            if (entity == null)
            {
                settingId = SettingEntity.CreateId(key, secondaryKey, (int)SettingType.GlobalUser, CurrentUser?.Id);
                entity = await SettingTable.GetItemAsync(settingId);

                if (entity == null)
                {
                    settingId = SettingEntity.CreateId(key, secondaryKey, (int)SettingType.User, CurrentUser?.Id);
                    entity = await SettingTable.GetItemAsync(settingId);
                }
            }
        }

        if (entity == null)
        {
            return null;
        }

        // The cache maps the entity to its shared domain object, so repeated reads return the
        // tracked Setting.
        return await Cache.GetOrCreate<Setting>(entity, this);
    }

    [return: System.Diagnostics.CodeAnalysis.NotNull]
    public async Task<IReadOnlyCollection<Setting>> GetSettings(string key)
    {
        var settings = new List<Setting>();
        // Every setting with this primary key is returned, whatever its secondary key or type,
        // each wrapped through the cache.
        await foreach(var entity in SettingTable.Where(s => s.Key == key).ToAsyncEnumerable())
        {
            settings.Add(await Cache.GetOrCreate<Setting>(entity, this));
        }

        return settings;
    }

    /// <summary>
    /// Pairs each converted value with its secondary key. For three stored settings where one fails
    /// to convert and one converts to null, only one pair is returned.
    /// </summary>
    public async Task<IEnumerable<(T, string)>> GetSettings<T>(string key)
    {
        var results = new List<(T, string)>();
        var settings = await GetSettings(key);

        foreach (var setting in settings)
        {
            T value;
            try
            {
                value = setting.GetValue<T>();
            }
            catch (Exception ex)
            {
                // A conversion failure is logged and that entry skipped, so one bad setting does
                // not fail the whole read.
                Logger.LogError(ex, $"Failed to read setting '{setting.SecondaryKey}' for key '{key}'; skipping.");
                continue;
            }

            if (value != null)
            {
                results.Add((value, setting.SecondaryKey));
            }
        }

        return results;
    }

    /// <summary>
    /// The name is reported only while a database path is active, even if StorageInfo is still set.
    /// </summary>
    public string? ActiveDatabaseName => ActiveDatabasePath == null ? null : StorageInfo?.Name;

    #region Transactional Storage
    /// <inheritdoc />
    public virtual async Task StartBulkOperation()
    {
        // Nested starts only count: for Start, Start, Complete, Complete the Started event fires
        // on the first call and Completed on the last. A handler may set HandlingTask, which is
        // awaited before returning.
        if (Interlocked.Increment(ref _sessions) == 1)
        {
            var args = new SimpleAsyncEventArgs();
            BulkOperationStarted?.Invoke(this, args);
            if (args.HandlingTask != null)
            {
                await args.HandlingTask;
            }
        }
    }

    /// <inheritdoc />
    public virtual async Task CompleteBulkOperation()
    {

        // Reaching zero closes the outermost operation; going below zero means Complete had no
        // matching Start.
        var sessions = Interlocked.Decrement(ref _sessions);
        if (sessions == 0)
        {
            var args = new SimpleAsyncEventArgs();
            BulkOperationCompleted?.Invoke(this, args);
            if (args.HandlingTask != null)
            {
                await args.HandlingTask;
            }
        }
        else if (sessions < 0)
        {
            // The counter is reset so an unmatched Complete does not leave the next Start at zero
            // instead of one.
            _sessions = 0;
            throw new InvalidOperationException("Bulk operation must be started before it can be completed");
        }
    }

    public event EventHandler<SimpleAsyncEventArgs>? BulkOperationStarted;
    public event EventHandler<SimpleAsyncEventArgs>? BulkOperationCompleted;

    /// <inheritdoc />
    public bool IsBulkOperationStarted => _sessions > 0;

    #endregion

    public async Task<ProjectTemplate> ExportTemplate(CancellationToken? cancellationToken = default)
    {
        Logger.LogDebug("Exporting template from " + ActiveDatabaseName);
        // Cancellation is checked only between whole-table fetches, not during one.
        var forms = await FetchAll< RecordType >().ToListAsync();
        cancellationToken?.ThrowIfCancellationRequested();
        var traits = await FetchAll<Trait>().ToListAsync();
        cancellationToken?.ThrowIfCancellationRequested();
        var recordTypeTraits = await FetchAll<RecordTypeTrait>().ToListAsync();
        cancellationToken?.ThrowIfCancellationRequested();
        var templateData = await FetchAll<TemplateData>().ToListAsync();
        cancellationToken?.ThrowIfCancellationRequested();

        // Sequence-number template data is excluded from the export.
        templateData = templateData.Where(f => f.DataType != TemplateDataType.SequenceNumber).ToList();

        var templateInfo = await GetSetting<TemplateInfo>("template_info");

        // Without a stored template_info setting, a new info is built from the active database
        // name, 0 and an empty string.
        return new ProjectTemplate(templateInfo ?? new(ActiveDatabaseName!, 0, string.Empty), forms, traits, recordTypeTraits)
        {
            TemplateData = templateData,
            Srid = ProjectSrid,
            VerticalDatum = ProjectVerticalDatum,
            GeoidModel = ProjectGeoidModel,
        };
    }

    /// <summary>
    /// Executes a SQL query and returns the results
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="parameters"></param>
    /// <returns></returns>
    public async Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object>? parameters = null)
    {
        // Store is only set once the database is open; queries before that throw instead of
        // failing deeper.
        if (Store == null)
        {
            throw new InvalidOperationException("Storage must be opened before executing queries");
        }

        return await Store.ExecuteQueryAsync(tableName, sql, parameters);
    }

    /// <summary>
    /// Executes a SQL statement that returns no results
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="parameters"></param>
    public void ExecuteNonQuery(string sql, Dictionary<string, object>? parameters = null)
    {
        if (Store == null)
        {
            throw new InvalidOperationException("Storage must be opened before executing queries");
        }

        Store.ExecuteNonQuery(sql, parameters);
    }

    /// <summary>
    /// Saves the provided information about a project template to the storage
    /// </summary>
    /// <param name="info"></param>
    /// <returns></returns>
    public async Task SaveProjectTemplateInfo(ProjectTemplateInfo info)
    {
        // If the new info compares equal to the current one, nothing is written.
        if (ProjectTemplateInfo == info)
        {
            Logger.LogDebug("Project info already matched what was saved");
            return;
        }

        Logger.LogInformation("Replacing template info");
        // The info is saved as a Project setting under template_info, and the property changes
        // only after the save succeeds, so a failed save leaves the old value.
        await SaveSettingAsync("template_info", null, info.TemplateInfo);
        ProjectTemplateInfo = info;
    }

    public virtual Task DeleteAttachment(string id)
        => AttachmentSqlHelper.Delete(this, id);

    /// <summary>
    /// Gets the record for the trait data
    /// </summary>
    /// <param name="traitDataId">trait data to look up</param>
    /// <returns>The record that owns the trait data if found</returns>
    public async Task<Model.Record?> GetTraitDataRecord(string traitDataId)
    {
        // The cache lookup avoids a table scan; only on a miss is the record table queried.
        var cachedRecordId = Cache.TryGetRecordIdRecordTypeTraitDataId(traitDataId);
        if (cachedRecordId != null)
        {
            return await LookupAsync<Model.Record>(cachedRecordId);
        }

        Logger.LogDebug("Manual query required to find record associated with TraitData " + traitDataId);

        // The match is a substring search on the record's serialized trait data JSON, and the
        // first matching record is returned through the cache.
        return await RecordTable.CreateQuery()
            .Where(r => r.TraitDataJson!.Contains(traitDataId))
            .Take(1)
            .ToAsyncEnumerable()
            .SelectAwait(async (item) => await Cache.GetOrCreate<Model.Record>(item, this))
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Deletes all local image attachment data for the specified record
    /// </summary>
    /// <param name="record">Record to delete that attachments from</param>
    public async Task DeleteLocalAttachments(Model.Record record)
    {
        Logger.LogDebug("Deleting local attachments belonging to record " + record.Id);
        await AttachmentSqlHelper.DeleteAttachmentsForRecordId(record.Id, this);
    }

    public void Dispose()
    {
        // idempotent
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Dispose(true);
        // This object will be cleaned up by the Dispose method.
        // Therefore, you should call GC.SuppressFinalize to
        // take this object off the finalization queue
        // and prevent finalization code for this object
        // from executing a second time.
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public virtual async ValueTask DisposeAsync()
    {
        if(Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Pending store work is drained before the synchronous Dispose closes the storage.
        await DrainStoreAsync().ConfigureAwait(false);

        Dispose();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Closing comes first, then the handler for savepoint transaction completion is
            // unsubscribed.
            Close();
            _savepointHelper.TransactionCompleted -= OnSaveTransactionCompleted;
        }
    }

    #region Database (Sqlite)

    /// <summary>
    /// Synchronize cloud data locally. Optionally generate the operation queue for it
    /// </summary>
    public virtual async Task BatchUpsert<T>(IEnumerable<T> dataObjects, bool updateOperationQueue, bool? reinitializeOperationQueue = null)
        where T : UintaObject
    {

        var stopWatch = new System.Diagnostics.Stopwatch();
        stopWatch.Start();

        // The table name comes from the first object, so the sequence must be non-empty and all
        // objects must share one entity type. PushOperationQueue decides whether the upsert also
        // queues operations for push.
        var batchTask = Store.UpsertAsync(tableName: dataObjects.First().EntityType.ToTableName(), items: dataObjects.Select(obj => DataSyncClient.Serializer.Serialize(obj.ToEntity())).Cast<JObject>(), options: new PullOptions { PushOperationQueue = updateOperationQueue });

        stopWatch.Stop();
        Logger.LogDebug("Preparing Cloud data for local storage in {Duration}: {ActiveDatabasePath}", stopWatch.Elapsed.ToString("g"), ActiveDatabasePath);

        await batchTask;

        stopWatch.Stop();

        Logger.LogInformation("Stored data from server in {Duration}: {ActiveDatabasePath}", stopWatch.Elapsed.ToString("g"), ActiveDatabasePath);
    }

    /// <summary>
    /// For records in the batch, collects the links they need and stores them in one BatchUpsert
    /// that also queues them for push. The Link-support check is memoized per record type, so 50
    /// records of one type call GetRecordTypeTraits once.
    /// </summary>
    private async Task OnRecordBatchUpsert<T>(IEnumerable<T> dataObjects) where T : UintaObject
    {
        var upserts = new List<Link>();
        var recordTypeSupportsLinks = new Dictionary<string, bool>();
        foreach (var r in dataObjects.OfType<Model.Record>())
        {
            // An inactive record type on the record is refreshed from storage and tracked again in
            // the cache before its traits are read.
            if (!r.RecordType.IsActive)
            {
                var recordType1 = await LookupAsync<RecordType>(r.RecordTypeId);
                r.RecordType.Update(recordType1!.ToEntity(), this);
                Cache.TrackDomainObject(r.RecordType, this);
            }

            EnsureRecordTraitDataCached(r);

            bool? supportsLinks = null;
            if (recordTypeSupportsLinks.TryGetValue(r.RecordTypeId, out var hasLinks))
            {
                supportsLinks = hasLinks;
            }

            IReadOnlyCollection<RecordTypeTrait>? recordTypeTraits;
            if (supportsLinks != null)
            {
                if (supportsLinks == false)
                {
                    continue;
                }
            }
            else
            {
                recordTypeTraits = await GetRecordTypeTraits(r.RecordType);
                // A record type supports links when any of its traits has the Link data type;
                // records of other types are skipped.
                recordTypeSupportsLinks[r.RecordTypeId] = recordTypeTraits.Any(t => t.Trait.DataType == DataType.Link);
                if (recordTypeSupportsLinks[r.RecordTypeId] == false)
                {
                    continue;
                }
            }

            // AddUpsert is passed for both link callbacks, so those links are collected into
            // upserts instead of written one by one.
            await UpdateLinks(r, AddUpsert, AddUpsert, null);
        }

        if (upserts.Count > 0)
        {
            await BatchUpsert(upserts, true);
        }

        Task AddUpsert(LinkEntity link)
        {
            upserts.Add(new Link(link, this));
            return Task.CompletedTask;
        }
    }

    public async Task<bool> Insert(TraitDataBase traitData, string recordId)
    {
        var previousRecord = await LookupAsync<Model.Record>(recordId);

        // A missing record is reported as false with a warning, not an exception.
        if (previousRecord == null)
        {
            Logger.LogWarning($"Failed to find record id {recordId} to insert {traitData.DataType} trait data {traitData.Id}");
            return false;
        }

        await Insert(traitData, previousRecord);
        return true;
    }

    public virtual async Task Open(LocalStorageInfo info, IProjectUser currentUser)
    {
        try
        {
            // A JsonSerializationException on open leads to one cleanup of __errors and one retry;
            // a second failure propagates.
            await SetupDatabase(false, info, currentUser);
        }
        catch (JsonSerializationException ex)
        {
            Logger.LogError(ex, "Working around bug SPIDER-613");
            await ClearNonJsonProjectErrors(info.Filepath);
            await SetupDatabase(false, info, currentUser);
        }
    }

    public static async Task ClearNonJsonProjectErrors(string filepath)
    {
        var connection = new SQLiteAsyncConnection(filepath, SQLiteOpenFlags.ReadWrite, true);

        try
        {
            // Deletes error rows whose rawResult does not start with '{', that is rows not holding
            // a JSON object.
            await connection.ExecuteAsync("DELETE FROM __errors WHERE rawResult NOT LIKE '{%'");
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    public virtual async Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate? template = null, bool isEmpty = false)
    {
        await SetupDatabase(true, info, currentUser, template, isEmpty);
    }

    private async Task SetupDatabase(bool isCreating, LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate? template = null, bool isEmpty = false)
    {
        // The file path must be set and the user must match the storage info's user before
        // anything is touched.
        if (string.IsNullOrWhiteSpace(info.Filepath))
        {
            throw new ArgumentNullException(nameof(info.Filepath));
        }

        if (currentUser.Id != info.UserId)
        {
            throw new InvalidOperationException("Project user must match the UserId of the storage info");
        }

        var filePath = info.Filepath;

        Logger.LogDebug("Opening {Filepath}", filePath);

        // One database at a time: the same path only reconciles the user and returns without
        // raising Initialized again; another path throws until Close.
        if (ActiveDatabasePath != null)
        {
            if (ActiveDatabasePath != filePath)
            {
                throw new InvalidOperationException($"Existing connection to {Path.GetFileName(ActiveDatabasePath)} must be closed before opening {Path.GetFileName(filePath)}");
            }

            // Same database already initialized - just reconcile the user
            await ReconcileCurrentUser(currentUser, isEmpty);

            return;
        }

        // User and info are set before the offline store is built.
        CurrentUser = currentUser;
        StorageInfo = info;
        await SetupOfflineStore(isCreating, info);

        // An empty database skips all seeding but is still flagged initialized.
        if (!isEmpty)
        {
            await InsertCurrentUserIfNecessary();
            await InsertCloudProjectIdIfNecessary();

            if (template != null)
            {
                await LoadTemplate(template);

                // Soft reopen in case we need to rebuild the offline client to get the new schema
                await SoftReopen();
            }

            await InitializeProjectTemplateInfo();
            // An SRID in the storage info wins over the template's.
            await InitializeProjectSrid(info.Srid ?? template?.Srid, isCreating);
            await InitializeProjectVerticalDatum(template?.VerticalDatum, template?.GeoidModel, isCreating);
        }

        // The flag and the Initialized event come only after every setup step succeeded.
        IsInitialized = true;

        Logger.LogDebug("Initialized {ActiveDatabasePath}", ActiveDatabasePath);

        RaiseInitialized();
    }

    protected virtual Task OnOfflineStoreInitialized(LocalStorageInfo localStorageInfo) => Task.CompletedTask;

    /// <summary>
    /// Switches to the given user if it differs, then re-inserts the user only for a non-empty
    /// database whose current user is Blocked and whose user table exists.
    /// </summary>
    private async Task ReconcileCurrentUser(IProjectUser currentUser, bool isEmpty)
    {
        if (CurrentUser == null || CurrentUser.Id != currentUser.Id)
        {
            CurrentUser = currentUser;
        }

        if (isEmpty || CurrentUser.Role != Role.Blocked)
        {
            return;
        }

        if (UserTable == null)
        {
            Logger.LogWarning("Cannot resolve the role for {UserId}: the offline user table is unavailable", CurrentUser.Id);
            return;
        }

        // Try to insert/update the user info, as that might fix the role
        await InsertCurrentUserIfNecessary();
    }
    #endregion
}
