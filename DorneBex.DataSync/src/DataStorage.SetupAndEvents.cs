/*
 * Opens, closes and reopens a SQLite-backed offline Datasync store, and seeds or reloads project
 * data kept in settings: the current user, cloud project id, SRID, vertical datum and template
 * info. SetupOfflineStore checks the file against the create or open mode, builds a file URI
 * connection string, creates the store, defines every entity table, builds the DatasyncClient,
 * initializes it, sets a busy timeout and then hands off to OnOfflineStoreInitialized. SoftReopen
 * tears the client down with CloseDataSyncClient and reruns that setup with the same StorageInfo.
 * Write paths check StorageInfo.IsReadonly first, and the change raisers fire a specific event and
 * then DataChanged, awaiting any HandlingTask a handler leaves on the shared args.
 */
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.Query;
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using DorneBex.DataSync.Model.TraitData;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Extensions.Logging;
using Humanizer;
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync;

public partial class DataStorage : IDataStorage, ICachedDataStorage
{
    /// <summary>
    /// Reconciles CurrentUser with the user table. A stored row that differs replaces CurrentUser,
    /// and a user with no stored row is inserted.
    /// </summary>
    private async Task InsertCurrentUserIfNecessary()
    {
        // A null StorageInfo counts as writable, because the null-coalesce yields false.
        if (StorageInfo?.IsReadonly ?? false)
            return;
        if (String.IsNullOrEmpty(CurrentUser?.Id))
            return; 
        // The pattern matches only a non-null item, so a user with no stored row falls through to
        // the insert branch.
        if (await UserTable.GetItemAsync(CurrentUser.Id) is {} existingUser)
        {
            if (!existingUser.Equals(CurrentUser))
            {
                Logger.LogDebug("Updating current user based on the one stored in the database");
                // Role.Unassigned means the caller did not know the role, so only a known, differing
                // role is reported as a mismatch.
                if (CurrentUser.Role != Role.Unassigned && CurrentUser.Role.ToString() != existingUser.Role)
                    Logger.LogError($"Roles don't match between project user ({existingUser.Role}) and supplied user {CurrentUser.Role}");
                // The stored row replaces the supplied user even when only the name or email
                // differ, so the database copy is what later code sees.
                CurrentUser = existingUser;
            }
        }
        else
        {
            if (CurrentUser.Role == Role.Unassigned)
            {
                Logger.LogWarning("Local project will auto insert user as owner");
                // A user whose role is unknown and who has no row yet is stored with the role
                // string "Owner", and CurrentUser is replaced so later code sees the Owner role as
                // well.
                CurrentUser = new ProjectUserEntity(CurrentUser.Id, CurrentUser.Name, CurrentUser.Email, Role.Owner.ToString());
            }
            
            Logger.LogInformation($"Current user {CurrentUser.Id} must be inserted into the table");
            // The table stores roles as the enum name string, so a non-entity user is converted,
            // while a ProjectUserEntity is inserted as it is.
            var storeUser = CurrentUser as ProjectUserEntity
                ?? new ProjectUserEntity(CurrentUser.Id, CurrentUser.Name, CurrentUser.Email, CurrentUser.Role.ToString());
            await UserTable.InsertItemAsync(storeUser);
        }
        
    }

    private async Task InsertCloudProjectIdIfNecessary()
    {
        if (StorageInfo?.IsReadonly ?? false)
            return;
        // Nothing is written when StorageInfo is null or carries no project id.
        var projectId = StorageInfo?.ProjectId;
        if (StorageInfo != null && !string.IsNullOrEmpty(projectId))
        {
            await UpdateProjectId(projectId);
        }
    }

    /// <summary>
    /// Keeps the cloud project id in the project_id setting, writing it only when it differs.
    /// </summary>
    private async Task UpdateProjectId(string projectId)
    {
        if (await GetSetting<string?>("project_id") != projectId)
        {
            await SaveSettingAsync("project_id", null, projectId);
        }
    }

    /// <summary>
    /// If a cache of this data entity exists, the cached version will be returned.
    /// </summary>
    /// <param name="id">Id of the object to get if it isn't already in cache</param>
    /// <returns>null if not already cached</returns>
    public T? TryGetFromCache<T>(string id) where T : class, IUintaData
        => TryGetFromCache<T>(UintaDataTypeExtensions.GetDataType<T>(), id);

    /// <summary>
    /// If a cache of this data entity exists, the cached version will be returned.
    /// </summary>
    /// <param name="entityType">Type of the object to attempt get from cache</param>
    /// <param name="id">ID of the object to attempt get from cache</param>
    /// <typeparam name="T">Type of object to get from cache</typeparam>
    /// <returns>null if not already cached</returns>
    public T? TryGetFromCache<T>(UintaDataType entityType, string id) where T : class
        => Cache.TryGetCacheObject<T>(entityType, id);

    public bool IsTracked(UintaObject uintaObject)
        => Cache.IsTracked(uintaObject);
    
    protected internal async Task<bool> HasId(string tableName, string id, string idColumn = "id")
    {

        var result = await Store!.ExecuteQueryAsync(tableName == "__operations" ? "uinta_user" : tableName,
            $"select exists(select 1 from {tableName} where {idColumn}=@id) as 'exists'",
            new Dictionary<string, object> { { "@id", id } });

        // SQLite returns the EXISTS result as 0 or 1 in the 'exists' column, and ToObject<bool>
        // converts it. A null value yields false.
        return result[0].GetValue("exists")?.ToObject<bool>() ?? false;
    }
    public Task<bool> Exists<T>(string id) where T : UintaObject
        => Exists(UintaDataTypeExtensions.GetDataType<T>(), id);

    /// <summary>
    /// Maps each data type to the table that holds its rows. Undefined is reported as absent,
    /// MetaData throws NotSupportedException and any value outside the enum throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public async Task<bool> Exists(UintaDataType dataType, string id)
    {
        switch (dataType)
        {
            case UintaDataType.Undefined:
                return false;
            case UintaDataType.ProjectUser:
                return await HasId("uinta_user", id);
            case UintaDataType.RecordType:
                return await HasId("uinta_record_type", id);
            case UintaDataType.Trait:
                return await HasId("uinta_trait", id);
            case UintaDataType.RecordTypeTrait:
                return await HasId("uinta_record_type_trait", id);
            case UintaDataType.TemplateData:
                return await HasId("uinta_template_data", id);
            case UintaDataType.Record:
                return await HasId("uinta_record", id);
            case UintaDataType.Link:
                return await HasId("uinta_link", id);
            case UintaDataType.Setting:
                return await HasId("uinta_setting", id);
            case UintaDataType.Attachment:
                return await HasId("uinta_attachment", id);
            case UintaDataType.TraitData:
                // Trait data has no table of its own here. It lives inside each record's
                // TraitDataJson, so its id is looked up as a substring of that column.
                return await RecordTable.Take(1).Where(t => t.TraitDataJson.Contains(id)).LongCountAsync() > 0;
            case UintaDataType.MetaData:
                throw new NotSupportedException();
            default:
                throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null);
        }
    }

    public void SwitchForeignKeys(bool turnOn)
    {
        const string foreignKeyEnableCommand = "PRAGMA foreign_keys = ";
        
        var toggleCommand = turnOn ? "ON" : "OFF";
        Logger.LogDebug($"{foreignKeyEnableCommand}{toggleCommand}");
        Store!.ExecuteNonQuery($"{foreignKeyEnableCommand}{toggleCommand}", null);
    }

    #region Events
    protected virtual void RaiseInitialized()
    {
        Initialized?.Invoke(this, EventArgs.Empty);
    }
    protected virtual void RaiseClosed()
    {
        Closed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Handlers may put a task on HandlingTask, and the raiser awaits it before going on. The same
    /// args object is then passed to DataChanged, so DataChanged handlers run only after the
    /// specific event's work has finished.
    /// </summary>
    protected virtual async Task RaiseDataUpdated(IUintaData e)
    {
        var eventArgs = new DataObjectChangedEventArgs(e, ChangeType.Update);
        DataUpdated?.Invoke(this, eventArgs);
        if (eventArgs.HandlingTask != null)
            await eventArgs.HandlingTask;
        await RaiseDataChanged(eventArgs);
    }
    protected virtual async Task RaiseDataInserted(IUintaData e)
    {
        var eventArgs = new DataObjectChangedEventArgs(e, ChangeType.Insert);
        DataInserted?.Invoke(this, eventArgs);
        if (eventArgs.HandlingTask != null)
            await eventArgs.HandlingTask;
        await RaiseDataChanged(eventArgs);
    }
    protected virtual async Task RaiseDataDeleted(IUintaData e)
    {
        var eventArgs = new DataObjectChangedEventArgs(e, ChangeType.Delete);
        DataDeleted?.Invoke(this, eventArgs);
        if (eventArgs.HandlingTask != null)
            await eventArgs.HandlingTask;
        await RaiseDataChanged(eventArgs);
    }
    /// <summary>
    /// Shared tail of the three specific raisers. Its HandlingTask is awaited so the raising Task
    /// completes only after the handlers' work does.
    /// </summary>
    protected virtual async Task RaiseDataChanged(DataObjectChangedEventArgs e)
    {
        DataChanged?.Invoke(this, e);
        if (e.HandlingTask != null)
            await e.HandlingTask;
    }
    /// <summary>
    /// The explicit interface members forward to the internal overloads, so both paths remove the
    /// same cache entries.
    /// </summary>
    bool ICachedDataStorage.StopTracking(UintaObject uintaObject) => StopTracking(uintaObject);
    bool ICachedDataStorage.StopTracking(UintaDataType type, string id, bool dispose) => StopTracking(type, id, dispose);
    /// <summary>
    /// Cache entries are keyed by the (entity type, id) pair taken from the object itself.
    /// </summary>
    internal bool StopTracking(UintaObject uintaEntity)
        => Cache.TryRemove((uintaEntity.EntityType, uintaEntity.Id), uintaEntity);

    internal bool StopTracking(UintaDataType type, string id, bool dispose = true)
        => Cache.TryRemove((type, id), disposeReferences: dispose);

    /// <summary>
    /// After a sync, CurrentUser is refreshed from the user table. If the row is missing, the user
    /// already resolved, and its role, is kept.
    /// </summary>
    protected async Task UserWasUpdated()
    {
        if (CurrentUser == null)
            return;
        if (await UserTable.GetItemAsync(CurrentUser.Id) is not { } currentUserEntity)
        {
            Logger.LogWarning("Current user {UserId} is not in the user table after sync; keeping the already resolved role",
                CurrentUser.Id);
            return;
        }
        CurrentUser = currentUserEntity;
        Logger.LogDebug("Current user was updated after sync");
    }
    #endregion

    /// <summary>
    /// Every entity table must be defined on the store before InitializeOfflineStoreAsync runs,
    /// which is why SetupOfflineStore calls this first.
    /// </summary>
    private static void DefineTables(AbstractOfflineStore store)
    {
        store.DefineTable<ProjectUserEntity>();
        store.DefineTable<RecordTypeEntity>();
        store.DefineTable<TraitEntity>();
        store.DefineTable<RecordTypeTraitEntity>();
        store.DefineTable<TemplateDataEntity>();
        store.DefineTable<RecordEntity>();
        store.DefineTable<LinkEntity>();
        store.DefineTable<AttachmentEntity>();
        store.DefineTable<SettingEntity>();
    }

    /// <summary>
    /// Closes the currently opened database
    /// </summary>
    protected virtual void CloseDataSyncClient()
    {
        // The per-table fields are cleared before the client is disposed, so no table object
        // outlives the client that created it.
        _recordTypeTable = null;
        _recordTypeTraitTable = null;
        _linkTable = null;
        _recordTable = null;
        _settingTable = null;
        _templateDataTable = null;
        _traitTable = null;
        _userTable = null;
        
        DataSyncClient?.Dispose();
        DataSyncClient = null;
        Store = null;
        ProjectTemplateInfo = null;
    }
    
    protected async Task InitializeProjectTemplateInfo()
    {
        var templateInfo = await GetSetting<TemplateInfo?>("template_info");
        // The template info is cleared before the hierarchy is awaited. If GetProjectHierarchy
        // throws, no stale template info from an earlier database stays in place.
        ProjectTemplateInfo = null;
        var hierarchy = await GetProjectHierarchy();

        
        if (templateInfo != null)
        {
            ProjectTemplateInfo = new ProjectTemplateInfo(templateInfo, hierarchy);
        }
        else
        {
            Logger.LogWarning("No existing template info found to use as ProjectTemplateInfo");
            // With no stored template info, a fallback is built from the active database name, or
            // else the storage name, plus the storage icon (default if null) and colour.
            ProjectTemplateInfo = new ProjectTemplateInfo(new TemplateInfo(ActiveDatabaseName ?? StorageInfo.Name, StorageInfo.Icon.GetValueOrDefault(), StorageInfo.Color), hierarchy);
        }
    }

    /// <summary>
    /// A stored SRID always wins over the argument. For example, stored 100 with argument 200 gives
    /// ProjectSrid 100 and a warning. With nothing stored, the argument is used and persisted, even
    /// when an existing project is opened.
    /// </summary>
    private async Task InitializeProjectSrid(int? srid, bool isCreating)
    {
        var existingSrid = await GetSetting<int?>("project_srid");
        ProjectSrid = existingSrid ?? srid;
        
        // log
        if (ProjectSrid is null)
        {
            // A missing SRID only matters when creating, so opening logs it at debug level.
            Logger.Log(isCreating ? LogLevel.Warning : LogLevel.Debug, "Project SRID not specified.");
        }
        else
        {
            Logger.LogDebug("Project SRID: {ProjectSrid}", ProjectSrid);
        }
        
        if(existingSrid != null)
        {
            if (srid != existingSrid && srid.HasValue)
                Logger.LogWarning("Previous SRID {existing} already set so {srid} will be ignored", existingSrid, srid);
        }
        else if (srid.HasValue)
        {
            // ProjectSrid already holds the argument in memory at this point. For a readonly
            // project, only the save is skipped.
            if (StorageInfo?.IsReadonly ?? false)
            {
                Logger.LogError("Cannot initialize SRID for readonly project");
                return;
            }

            Logger.LogInformation("Inserting project srid setting: {srid}", srid);
            
            if(!isCreating)
                Logger.LogWarning("Project SRID is being inserted after project creation");
            await SaveSettingAsync("project_srid", null, srid);
        }
    }

    /// <summary>
    /// A stored datum wins over the argument. Otherwise the argument is used, and null becomes the
    /// enum's default value. The geoid model is kept only for GeoidModel, and unlike the SRID,
    /// values are persisted only during creation.
    /// </summary>
    private async Task InitializeProjectVerticalDatum(VerticalDatum? datum, GeoidModelReference? geoidModel, bool isCreating)
    {
        var successfulInternalLoad = await TryApplyStoredVerticalDatumAsync();

        if (successfulInternalLoad)
        {
            if (datum is not null && datum != ProjectVerticalDatum)
                Logger.LogWarning("Previous vertical datum {existing} already set so {datum} will be ignored", ProjectVerticalDatum, datum);
            
            Logger.LogDebug("Project vertical datum: {datum}", ProjectVerticalDatum);

            return;
        }

        ProjectVerticalDatum = datum.GetValueOrDefault();
        ProjectGeoidModel = ProjectVerticalDatum == VerticalDatum.GeoidModel ? geoidModel : null;
        Logger.LogDebug("Project vertical datum: {datum}", ProjectVerticalDatum);

        if (!isCreating)
            return;
        if (StorageInfo?.IsReadonly ?? false)
        {
            Logger.LogError("Cannot initialize vertical datum for readonly project");
            return;
        }
        
        await SaveSettingAsync("project_vertical_datum", null, ProjectVerticalDatum.ToString());
        if (ProjectVerticalDatum == VerticalDatum.GeoidModel)
        {
            // The geoid reference is saved only when it has a non-empty Id, so a datum of
            // GeoidModel can be stored without a model setting.
            if (!String.IsNullOrEmpty(ProjectGeoidModel?.Id))
            {
                await SaveSettingAsync("project_geoid_model_name", null, ProjectGeoidModel!);
            }
            
        }
    }

    private async Task<bool> TryApplyStoredVerticalDatumAsync()
    {
        // Enum.TryParse also accepts numeric strings that match no member, so IsDefined rejects
        // those. For example, "42" parses, but if 42 is not a defined value, the stored setting is
        // ignored and false is returned.
        if (await GetSetting<string?>("project_vertical_datum") is not { } verticalDatumStr ||
            !Enum.TryParse<VerticalDatum>(verticalDatumStr, out var verticalDatum) ||
            !Enum.IsDefined(typeof(VerticalDatum), verticalDatum))
        {
            return false;
        }

        ProjectVerticalDatum = verticalDatum;
        // The geoid model setting is read only for GeoidModel, and for any other datum the model
        // is cleared.
        ProjectGeoidModel = verticalDatum == VerticalDatum.GeoidModel
            ? await GetSetting<GeoidModelReference>("project_geoid_model_name")
            : null;
        return true;
    }

    /// <summary>
    /// Reloads project vertical datum from settings (e.g. after sync downloads from the cloud).
    /// Does not modify settings.
    /// </summary>
    public async Task ReloadProjectVerticalDatumFromSettingsAsync()
    {
        var success = await TryApplyStoredVerticalDatumAsync();
        if (success)
            Logger.LogDebug("Reloaded project vertical datum from settings: {datum}", ProjectVerticalDatum);
    }

    /// <summary>
    /// The stored SRID is applied only when it is present and differs, so a missing setting leaves
    /// the in-memory value alone.
    /// </summary>
    public async Task ReloadProjectSridFromSettingsAsync()
    {
        var existingSrid = await GetSetting<int?>("project_srid");
        if (existingSrid != null && existingSrid != ProjectSrid)
        {
            ProjectSrid = existingSrid;
            Logger.LogDebug("Reloaded project SRID from settings: {ProjectSrid}", ProjectSrid);
        }
    }

    public async Task UpdateProjectVerticalDatumAsync(VerticalDatum datum, GeoidModelReference? geoidModel)
    {
        if (StorageInfo?.IsReadonly ?? false)
        {
            Logger.LogWarning("Cannot update the vertical datum for a readonly project.");
            return;
        }

        // The in-memory values change before the settings are written, so if a save throws, memory
        // and settings can disagree.
        ProjectVerticalDatum = datum;
        ProjectGeoidModel = datum == VerticalDatum.GeoidModel ? geoidModel : null;

        await SaveSettingAsync("project_vertical_datum", null, datum.ToString());
        if (ProjectVerticalDatum == VerticalDatum.GeoidModel && !string.IsNullOrEmpty(ProjectGeoidModel?.Id))
        {
            await SaveSettingAsync("project_geoid_model_name", null, ProjectGeoidModel!);
        }
        else
        {
            // Removing the model setting keeps TryApplyStoredVerticalDatumAsync from later reading
            // a geoid model that no longer applies.
            await DeleteSetting("project_geoid_model_name");
        }
    }
    
    /// <summary>
    /// Returns true if the current project/database is local.
    /// </summary>
    /// <returns>True if the current project is local</returns>
    protected virtual bool IsALocalProject() => true;

    /// <summary>
    /// Returns an ordered list of record type names, beginning at the top level and iterating downwards in the hierarchy
    /// </summary>
    public async Task<string[]> GetProjectHierarchy()
        => await StorageExtensions.GetProjectHierarchy(this);

    internal async Task LoadTemplate(ProjectTemplate template)
    {
        Logger.LogInformation("Inserting template {TemplateName} into {ActiveDatabaseName}", template.TemplateInfo.Name, ActiveDatabaseName);
        await ProjectTemplateDatabase.LoadProjectTemplate(template, this, true);
    }

    /// <summary>
    /// Puts a record's trait data into the cache. Without materialized trait data objects, only the
    /// entities are cached. Otherwise each entity is cached and then the domain object is tracked
    /// against the record.
    /// </summary>
    private void EnsureRecordTraitDataCached(Record r)
    {
        if (r.CachedTraitData == null)
        {
            foreach (var traitDataEntity in r.TraitDataEntities.Values)
            {
                Cache.Update(traitDataEntity, this);
            }
            return;
        }
        foreach (var traitData in r.CachedTraitData.Values)
        {
            // we need to keep traitDataEntity's reference to the cloned TraitData obj
            Cache.Update(traitData.Entity, this);
            
            if (Cache.TrackDomainObject(traitData, r))
            {
                // if a clone was made, then we need to update the clone
                traitData.Update(traitData.Entity, this);
            }
        }
    }

    /// <summary>
    /// Replaces the trait data inside its owning record and saves the whole record. When no record
    /// is passed, it is found by the trait data id, and a failed lookup throws.
    /// </summary>
    private async Task<TraitDataEntity> UpdateTraitData<T>(T data, Record? record = null) where T : TraitDataBase
    {
        record ??= (await GetTraitDataById<T>(data.Id)).record;
        if (record == null)
            throw new InvalidOperationException("Failed to find an existing TraitData instance to update with ID " + data.Id);

        var replaceRecord = record.ReplaceTraitData(data);
        await Update(replaceRecord);
        // The returned entity comes from the replacement record, the one that was just saved.
        var res = replaceRecord.TraitDataEntities.Values.First(t => t.Id == data.Id);
        // since this is treated as a new object (record was just replaced), we need to clear
        // that way it doesn't override our current record with this new one.
        StopTracking(replaceRecord);
        return res;
    }

    /// <summary>
    /// Reopens database if DataSyncClient is null and storage wasn't explicitly closed
    /// </summary>
    protected async Task SoftReopenIfClientIsNull()
    {
        if (IsDataSyncClientNull)
        {
            // The client is missing, but storage counts as explicitly closed only when it is also
            // uninitialized and has no active path, so only then is reopening skipped.
            if (DataSyncClient == null && !IsInitialized && ActiveDatabasePath is null)
            {
                // assumed that close was explicitly called, so I do not think it is neccessary to reopen the database
                Logger.LogWarning("Storage was explicitly closed. Soft re-open will not be performed");
                return;
            }
            Logger.LogInformation("Re-opening database because client is null");
            await SoftReopen();
        }
    }

    /// <summary>
    /// Closes open database and reopens connection to provided database path
    /// </summary>
    protected async Task SoftReopen()
    {
        // The storage info is captured before teardown so the reopen targets the same database
        // file.
        var info = StorageInfo;
        
        CloseDataSyncClient();
        // The active path is reset here, and SetupOfflineStore sets it again once the file check
        // passes. Opening with isCreating false requires the file to exist.
        ActiveDatabasePath = null;
        await SetupOfflineStore(false, info);
        await InitializeProjectTemplateInfo();
    }
    // determines storage adapter for DataSyncClient depending on DataStorage type
    private async Task SetupOfflineStore(bool isCreating, LocalStorageInfo info)
    {
        // Creating refuses an existing file and opening refuses a missing one, so neither mode
        // overwrites data or silently creates an empty database.
        if (isCreating)
        {
            if (File.Exists(info.Filepath))
            {
                Logger.LogWarning("File {File} already exists", info.Filepath);
                throw new InvalidOperationException("Tried to create an existing database");
            }
        }
        else
        {
            if (!File.Exists(info.Filepath))
            {
                Logger.LogWarning("File {File} does not exist", info.Filepath);
                throw new InvalidOperationException("Tried to open a nonexisting database");
            }
        }

        // The path is recorded before the store is built, so it stays set even if a later step
        // throws.
        ActiveDatabasePath = info.Filepath;
        var connString = StorageInfoToConnectionString(info);
        Logger.LogDebug("Connecting to database " + connString);
        Store = new NonQueryExecutingOfflineSQLiteStore(connString, Logger);

        if (isCreating)
        {
            Logger.LogDebug("Initializing new database");
            // The new database file is prepared only after the store object is constructed, and
            // before the tables are defined and the client initializes.
            await DataStorageInitializer.CreateNewDatabase(info.Filepath);
        }

        // Set up the Datasync Client
        DefineTables(Store);
        // The current user's id serves as the client's installation id, and it is null when no
        // user is set.
        DatasyncClientOptions options = new()
        {
            OfflineStore = Store,
            HttpPipeline = GetHttpMessageHandlers(info),
            SerializerSettings = JsonSerializeHelper.SerializerSettings,
            InstallationId = CurrentUser?.Id
        };
        DataSyncClient = new DatasyncClient(ServiceUri, options);
        await DataSyncClient.InitializeOfflineStoreAsync();
        // The busy timeout is set after initialization, once the store's connection is in use.
        await TrySetBusyTimeout();
        await OnOfflineStoreInitialized(info);
    }

    private async Task TrySetBusyTimeout()
    {
        try
        {
            if (Store is not null)
            {
                var pragmaResult = await Store.ExecuteQueryAsync("uinta_setting",
                    $"PRAGMA busy_timeout = {SqliteBusyTimeoutMilliseconds}", null);
                Logger.LogTrace("Set busy timeout result: {0}", pragmaResult.FirstOrDefault());
            }
        }
        catch (Exception e)
        {
            // A failure is only logged, so opening continues with SQLite's default lock handling.
            Logger.LogWarning(e, "Failed to set SQLite busy_timeout on the offline store connection");
        }
    }

    // we leave the handlers in a list so that extensions of DataStorage
    // can provide their own handlers
    // return handlers in order they should be added (from first to last)
    protected virtual IEnumerable<HttpMessageHandler> GetHttpMessageHandlers(LocalStorageInfo info)
    {
        // Subclasses override this to add handlers. The order of the returned list is the order in
        // which they are added to the pipeline.
        return new List<HttpMessageHandler>
        {
            new LoggingHandler(Logger)
        };
    }

    public static string StorageInfoToConnectionString(LocalStorageInfo info)
        => FilepathToSqliteConnectionString(info.Filepath, info.Mode);

    /// <summary>
    /// The path is wrapped in a file URI so that SQLite URI parameters such as mode can be
    /// appended. When mode is null, rwc is used, which opens the file for reading and writing and
    /// creates it if missing.
    /// </summary>
    public static string FilepathToSqliteConnectionString(string filepath, string? mode = null)
    {
        var uriBuilder = new UriBuilder
        {
            Scheme = "file",
            Path = filepath,
            Query = "?mode=" + (mode ?? "rwc") // read/write/create
        };
        
        return uriBuilder.Uri.ToString();
    }
}
