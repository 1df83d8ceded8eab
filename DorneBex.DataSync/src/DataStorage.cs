using System.Text.Json;
using DorneBex.Data.SQLite;
using DorneBex.DataSync.Exceptions;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync;

/// <summary>
/// The main interface between applications and Uinta data.
/// </summary>
public partial class DataStorage : IDisposable, IAsyncDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage
{
  /// <summary>
  /// Session count and disposal flag are plain ints so they can be changed with Interlocked.
  /// </summary>
  private int _sessions;
  private int _disposed;
  private readonly SavepointHelper _savepointHelper;

  private const int SqliteBusyTimeoutMilliseconds = 3000;

  /// <summary>
  /// Default query limit.
  /// </summary>
  public const int DefaultQueryLimit = 1000;

  public const string Extension = ".db";

  /// <summary>
  /// Initializes a new instance of the <see cref="DataStorage"/> class.
  /// </summary>
  /// <param name="logger">Logger for storage operations.</param>
  public DataStorage(ILogger logger)
  {
    Logger = logger;
    Cache = new DataStorageCache(Logger);
    _savepointHelper = new SavepointHelper(
      savePointCreator: async () => await Savepoint.Create(this),
      logger: logger);

    // The handler is attached in the constructor, so every completed savepoint transaction is
    // logged from the start.
    _savepointHelper.TransactionCompleted += OnSaveTransactionCompleted;
  }

  protected virtual void OnSaveTransactionCompleted(object? sender, EventArgs e)
  {
    Logger.LogTrace("Save transaction completed");
  }

  protected internal DatasyncClient? DataSyncClient { get; set; }
  public bool IsDataSyncClientNull => DataSyncClient == null;

  /// <summary>
  /// Gets a value indicating whether this instance is disposed.
  /// </summary>
  /// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
  public bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;

  /// <summary>
  /// Gets the URI of the cloud service.
  /// </summary>
  /// <value>The URI of the cloud service.</value>
  public Uri? ServiceUri => StorageInfo?.ServiceUri;

  protected internal NonQueryExecutingOfflineSQLiteStore? Store { get; set; }

  IGenericSqlite ICachedDataStorage.Store => Store!;
  string ICachedDataStorage.DefaultTableName => "uinta_record_type";

  internal IOfflineTable<AttachmentEntity>? AttachmentTable => DataSyncClient?.GetOfflineTable<AttachmentEntity>();

  internal DataStorageCache Cache { get; }

  DataStorageCache ICachedDataStorage.Cache => Cache;

  IOfflineTable<RecordTypeEntity>? _recordTypeTable;

  /// <summary>
  /// Each table handle is fetched once and then reused. If no client is set yet, the property
  /// returns null and a later access tries again.
  /// </summary>
  internal IOfflineTable<RecordTypeEntity>? RecordTypeTable => _recordTypeTable ??= DataSyncClient?.GetOfflineTable<RecordTypeEntity>();

  IOfflineTable<RecordTypeTraitEntity>? _recordTypeTraitTable;

  internal IOfflineTable<RecordTypeTraitEntity>? RecordTypeTraitTable => _recordTypeTraitTable ??= DataSyncClient?.GetOfflineTable<RecordTypeTraitEntity>();

  IOfflineTable<LinkEntity>? _linkTable;

  internal IOfflineTable<LinkEntity>? LinkTable => _linkTable ??= DataSyncClient?.GetOfflineTable<LinkEntity>();

  IOfflineTable<RecordEntity>? _recordTable;

  internal IOfflineTable<RecordEntity>? RecordTable => _recordTable ??= DataSyncClient?.GetOfflineTable<RecordEntity>();

  IOfflineTable<SettingEntity>? _settingTable;

  internal IOfflineTable<SettingEntity>? SettingTable => _settingTable ??= DataSyncClient?.GetOfflineTable<SettingEntity>();

  IOfflineTable<TemplateDataEntity>? _templateDataTable;

  internal IOfflineTable<TemplateDataEntity>? TemplateDataTable => _templateDataTable ??= DataSyncClient?.GetOfflineTable<TemplateDataEntity>();

  IOfflineTable<TraitEntity>? _traitTable;

  internal IOfflineTable<TraitEntity>? TraitTable => _traitTable ??= DataSyncClient?.GetOfflineTable<TraitEntity>();

  IOfflineTable<ProjectUserEntity>? _userTable;

  internal IOfflineTable<ProjectUserEntity>? UserTable => _userTable ??= DataSyncClient?.GetOfflineTable<ProjectUserEntity>();

  /// <summary>
  /// Gets a value indicating whether the store size is limited by the available resources.
  /// </summary>
  /// <value><c>true</c> if this store's size can only grow to the size of available resources; <c>false</c> otherwise.</value>
  public bool IsOfflineOnly => ActiveDatabasePath == null || (StorageInfo?.IsLocal ?? true);

  public string? ActiveDatabasePath { get; private set; }
  public IProjectUser? CurrentUser { get; private set; }
  public ProjectTemplateInfo? ProjectTemplateInfo { get; private set; }
  public LocalStorageInfo? StorageInfo { get; private set; }

  public int? ProjectSrid { get; private set; }
  public VerticalDatum ProjectVerticalDatum { get; private set; }
  public GeoidModelReference? ProjectGeoidModel { get; private set; }

  public void UpdateStorageInfoLocation(string location)
  {
    // A new record is made with the new location only when the location really changes.
    if (StorageInfo != null && StorageInfo.Location != location)
    {
      var storage = StorageInfo with
      {
        Location = location,
      };
      StorageInfo = storage;
    }
  }

  /// <summary>
  /// Gets the logger.
  /// </summary>
  public ILogger Logger { get; }

  public int PendingTransactions => _savepointHelper.PendingTransactions;

  /// <summary>
  /// True while this async flow runs inside a transaction, whichever storage opened it.
  /// </summary>
  protected bool TransactionInProgress => _savepointHelper.TransactionInProgress;

  #region Query methods

  public async Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes()
  {
    // This throws instead of returning an empty list when no client is open.
    if (RecordTypeTable == null)
    {
      throw new InvalidOperationException("Database is not open");
    }

    // Root record types are those with neither a group parent nor a subsection parent.
    var query = RecordTypeTable
      .CreateQuery()
      .Where(f => f.GroupParentId == null && f.SubsectionParentId == null);

    var rootRecordTypes = new List<RecordType>();
    await foreach (var ft in query.ToAsyncEnumerable())
    {
      rootRecordTypes.Add(await Cache.GetOrCreate<RecordType>(ft, this));
    }

    return rootRecordTypes;
  }

  public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType)
  {
    var query = new RecordTraitQuery(recordTypeId: recordType.Id);
    return GetRecordTypeTraits(query);
  }

  public async Task<RecordTypeTrait?> GetRecordTypeTrait(RecordType recordType, Trait trait, int index)
  {
    // A cache hit returns at once. On a miss the index counts into this trait's entries on the
    // record type sorted by SortOrder, so index 1 is the second entry of that trait.
    var cachedTrait = Cache.TryGetRecordTypeTrait(new RecordTraitKey(trait.Id, recordType.Id, index));
    if (cachedTrait != null)
    {
      return cachedTrait;
    }

    var recordTypeTraits = await GetRecordTypeTraits(new RecordTraitQuery(trait.Id, recordType.Id));
    var sortedTraits = recordTypeTraits.OrderBy(f => f.SortOrder == null).ThenBy(f => f.SortOrder).ThenBy(f => f.LocalCreated).ToList();

    // An index that is negative or past the end gives null, not an exception.
    if (index >= 0 && index < sortedTraits.Count)
    {
      return sortedTraits[index];
    }

    return null;
  }

  public async Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query)
  {
    // Optimization: Try to return from shared RecordTraitCache if querying both RecordTypeId and TraitId
    if (query.RecordTypeId != null && query.TraitId != null && query.Index != null)
    {
      var cachedTrait = Cache.TryGetRecordTypeTrait(new RecordTraitKey(query.TraitId, query.RecordTypeId, query.Index.Value));
      if (cachedTrait != null)
      {
        return new[] { cachedTrait };
      }
    }

    // Optimization: Try to return from type-level cache if querying only by RecordTypeId
    if (query.RecordTypeId != null && query.TraitId == null && query.Index == null)
    {
      var cachedTraits = Cache.TryGetRecordTypeTraits(query.RecordTypeId);
      if (cachedTraits != null)
      {
        return cachedTraits;
      }
    }

    // Cache miss - query database
    var ftQuery = RecordTypeTraitTable!.CreateQuery();

    if (query.RecordTypeId != null)
    {
      ftQuery = ftQuery.Where(f => f.RecordTypeId == query.RecordTypeId);
    }

    if (query.TraitId != null)
    {
      ftQuery = ftQuery.Where(f => f.TraitId == query.TraitId);
    }

    var results = new List<RecordTypeTrait>();
    // A trait that fails to build with ArgumentNullException is left out of the results. The other
    // traits are still returned.
    await foreach (var ft in ftQuery.ToAsyncEnumerable())
    {
      try
      {
        results.Add(await Cache.GetOrCreate<RecordTypeTrait>(ft, this));
      }
      catch (ArgumentNullException ex)
      {
        // Related data (e.g. RelatedRecordType) referenced by this trait doesn't exist locally yet.
        // This is expected when partial sync has only pulled some entities — skip the incomplete
        // trait rather than failing the whole query.
        Logger.LogError(ex, "Skipping record type trait {RecordTypeTraitId} while reading record type {RecordTypeId}; it references data that no longer exists locally",
          ft?.Id, query.RecordTypeId);
      }
    }

    // An index picks one entry, counted in the order GetRecordTypeTrait uses.
    if (query.Index != null)
    {
      var indexed = results.OrderBy(f => f.SortOrder == null).ThenBy(f => f.SortOrder).ThenBy(f => f.LocalCreated).ElementAtOrDefault(query.Index.Value);
      return indexed != null ? new[] { indexed } : Array.Empty<RecordTypeTrait>();
    }

    // Sort results and cache if this was a full RecordType query
    if (query.RecordTypeId != null && query.TraitId == null && query.Index == null)
    {
      // Full-type results are ordered by SortOrder first; traits with no SortOrder go after all
      // ordered ones, and ties among those fall back to LocalCreated. For example, orders 2, null,
      // 1 sort as 1, 2, null.
      results.Sort((f1, f2) =>
      {
        if (f1.SortOrder != null && f2.SortOrder != null)
        {
          return f1.SortOrder.Value.CompareTo(f2.SortOrder.Value);
        }
        if (f1.SortOrder != null)
        {
          return -1;
        }
        if (f2.SortOrder != null)
        {
          return 1;
        }
        return f1.LocalCreated.CompareTo(f2.LocalCreated);
      });

      // Cache for fast subsequent lookups by Index
      Cache.CacheRecordTypeTraits(query.RecordTypeId, results);
    }

    return results;
  }

  #endregion

  #region Insert methods

  public virtual async Task Insert<T>(T data) where T : UintaObject
  {
    // TraitData is rejected here; use Insert(TraitDataBase, Record) instead.
    if (data.EntityType == UintaDataType.TraitData)
    {
      throw new InvalidOperationException("TraitData must be inserted in the context of a Record");
    }

    var skipCache = false;
    // The entity is stamped with the current user, or null if none, and the Insert change type.
    var entity = data.ToEntity(CurrentUser?.Id, ChangeType.Insert);

    try
    {
      switch (entity)
      {
        case RecordTypeTraitEntity recordTypeTraitEntity:
          await RecordTypeTraitTable!.InsertItemAsync(recordTypeTraitEntity);
          // The related-forms cache is cleared when the new trait names a related record type or
          // its trait is a relationship trait. The record type's own trait cache is always
          // cleared.
          if (recordTypeTraitEntity.RelatedRecordTypeId != null || await IsRelationshipTraitId(recordTypeTraitEntity.TraitId))
          {
            Cache.ResetRelatedFormsCache();
          }
          Cache.ResetRecordTypeTraitCache(recordTypeTraitEntity.RecordTypeId);
          break;

        case TemplateDataEntity templateDataEntity:
          await TemplateDataTable!.InsertItemAsync(templateDataEntity);
          // Inserting a project hierarchy entry reloads the project template info so that it
          // reflects the new data.
          if (templateDataEntity.DataType == TemplateDataType.ProjectHierarchy)
          {
            await InitializeProjectTemplateInfo();
          }
          break;

        case TraitEntity traitEntity:
          await TraitTable!.InsertItemAsync(traitEntity);
          break;

        case RecordTypeEntity recordTypeEntity:
          await RecordTypeTable!.InsertItemAsync(recordTypeEntity);
          // A new record type changes the form tree under its group parent, so that branch and the
          // related-forms cache are both invalidated.
          InvalidateFormTreeCache(recordTypeEntity.GroupParentId);
          Cache.ResetRelatedFormsCache();
          break;

        case RecordEntity recordEntity:
          await RecordTable!.InsertItemAsync(recordEntity);
          break;

        case LinkEntity linkEntity:
          await LinkTable!.InsertItemAsync(linkEntity);
          break;

        case SettingEntity settings:
          await SettingTable!.InsertItemAsync(settings);
          break;

        case AttachmentEntity attachment:
          await AttachmentSqlHelper.Insert(this, attachment);
          // Attachments are written through a SQL helper and are not tracked in the domain cache.
          skipCache = true;
          break;

        case TraitDataEntity:
          throw new InvalidOperationException("TraitData must be inserted into the owning record and cannot be inserted directly");

        default:
          throw new ArgumentOutOfRangeException(nameof(entity));
      }
    }
    catch (SQLiteException sqliteException)
    {
      Logger.LogWarning(sqliteException, $"Failed to insert {entity.EntityType} {entity.Id} into the store because '{sqliteException.SqliteMessage}'. SQlite error: {sqliteException.SqliteErrorCode}");
      throw;
    }
    catch (OfflineStoreException offlineException)
    {
      // Only inner SQLite details are logged here; every offline store exception is rethrown
      // unchanged.
      if (offlineException.InnerException is SQLiteException innerSqliteException)
      {
        Logger.LogWarning(innerSqliteException, $"Failed to insert {entity.EntityType} {entity.Id} into the store because '{innerSqliteException.SqliteMessage}'. SQlite error: {innerSqliteException.SqliteErrorCode}");
      }
      throw;
    }

    // The record-update hook and entity sync run only when the cache begins tracking the object.
    // LastLocalChange and the inserted event are raised on every successful insert, attachments
    // included.
    if (!skipCache && Cache.TrackDomainObject(data, this))
    {
      if (data is Record record)
      {
        Logger.LogDebug("Inserted record " + record.Id);
        await OnRecordUpdateOrInsert(record);
      }
      data.Update(entity, this);
    }
    LastLocalChange = DateTime.Now;
    await RaiseDataInserted(data);
  }

  /// <summary>
  /// Inserts TraitData into the database. If TraitData with the same ID already exists, calls <see cref="Update{T}(T)"/> instead.
  /// </summary>
  /// <param name="traitData">The trait data to insert.</param>
  /// <param name="record">The record which owns this trait data.</param>
  public async Task Insert(TraitDataBase traitData, Record record)
  {
    await Insert(traitData, record, this);
  }

  /// <summary>
  /// The record must already have a record type trait for this trait. If not, this throws before
  /// anything is written.
  /// </summary>
  internal static async Task Insert(TraitDataBase traitData, Record record, ICachedDataStorage storage)
  {
    var recordTraits = await storage.GetRecordTypeTraits(new RecordTraitQuery(traitId: traitData.TraitId, recordTypeId: record.RecordTypeId));

    if (recordTraits.Count == 0)
    {
      throw new InvalidOperationException("No form trait found matching trait " + traitData.TraitId + " on recordType " + record.RecordTypeId);
    }

    // Only the first matching record type trait is used when the record type holds the same trait
    // more than once.
    var recordWithTraitData = record.With(recordTraits.First(), traitData);
    try
    {
      // The trait data id is mapped to the record before the update, so the save can resolve it.
      storage.Cache.MapTraitDataId(record, traitData.Id);
      await storage.Update(recordWithTraitData);
      if (storage.Cache.TrackDomainObject(traitData, record))
      {
        traitData.Update(traitData.Entity, storage);
      }

      // Because this record was initialized with TraitData that has not been committed to the database,
      // we need to dispose of the temporary record so subsequent calls to CreateRecordFromTemplate (or similar)
      // will not access this detached instance.
      storage.StopTracking(recordWithTraitData);
    }
    finally
    {
      // The temporary record is disposed even when the update throws.
      recordWithTraitData?.Dispose();
    }
  }

  public async Task Update(TraitDataBase traitData, Record record)
  {
    await this.UpdateTraitData(traitData, record);
  }

  #endregion
}
