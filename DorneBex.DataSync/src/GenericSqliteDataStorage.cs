/*
 * Stores and reads project data in a SQLite database through a partial class that acts as data,
 * template, cached and transactional storage. It keeps an in-memory map of record tables, one per
 * record type and keyed by its id, whose columns carry the traits, plus a set of known SQL view
 * names. Trait queries and reserved-name lookups for schema objects are answered from that map.
 * Generic Insert, Update and Delete pick a type-specific helper from the object's runtime type,
 * then refresh or evict the cache entry and raise a change event. Reserved records are found by
 * querying the database's extended record tables and views.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

using System.Collections.Concurrent;
using System.Text;

namespace DorneBex.DataSync;

public partial class GenericSqliteDataStorage
    : ICachedDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// When this table exists in SqlTables, reserved-name record lookups go through the extended
    /// record views instead of LookupRecord.
    /// </summary>
    public const string EntityTable = "uinta__entity";

    /// <summary>
    /// Passed as the table name to ExecuteQuery for ad hoc queries and exposed as the cache's
    /// default table name.
    /// </summary>
    public const string MasterTable = "sqlite_master";

    public const string SequenceTable = "sqlite_sequence";

    /// <summary>
    /// Alias to the primary key in a table
    /// </summary>
    public const string RowIdAlias = "uinta_id";

    /// <summary>
    /// Keyed by record type id, as the lookups index it with RecordType.Id; starts empty rather
    /// than null.
    /// </summary>
    private Dictionary<string, TableInfo>? _recordTables = [];

    /// <summary>
    /// Only record types whose extended view name is in this set take part in the reserved record
    /// search.
    /// </summary>
    private HashSet<string> SqlViews { get; } = [];

    /// <summary>
    /// The cache shares this logger, and the project SRID is fixed from the converter's target SRID
    /// at construction.
    /// </summary>
    public GenericSqliteDataStorage(ILogger logger, IGeospatialDataConverter geospatialConverter)
    {
        Logger = logger;
        GeospatialConverter = geospatialConverter;
        Cache = new DataStorageCache(logger);
        ProjectSrid = geospatialConverter.TargetSrid;
    }

    public GenericSqliteConnection? Connections { get; private set; } = null;

    public IGeospatialDataConverter GeospatialConverter { get; }

    /// <summary>
    /// False while SqlTables has not been loaded; Insert uses it to create the attachment table on
    /// demand.
    /// </summary>
    public bool HasAttachmentTable => SqlTables?.ContainsKey("uinta_attachment") ?? false;

    public bool HasEntityTable => SqlTables?.ContainsKey(EntityTable) ?? false;

    private static JObject? _extendedRecordTableDefinition;

    /// <summary>
    /// Defines all the table definitions
    /// </summary>
    public IReadOnlyDictionary<string, TableInfo>? RecordTables
    {
        get => _recordTables;
        // A Dictionary argument is kept as the same instance, so later changes by the caller show
        // through; any other read-only dictionary is copied into a new one.
        protected set => _recordTables = value as Dictionary<string, TableInfo> ?? value!.ToDictionary(k => k.Key, v => v.Value);
    }

    /// <summary>
    /// Defines all the tables based on the <see cref="ColumnInfo"/> that
    /// would successfully create the table if executed.
    /// </summary>
    protected Dictionary<string, IReadOnlyList<ColumnInfo>>? SqlTables { get; private set; }

    internal IReadOnlyDictionary<string, IReadOnlyList<ColumnInfo>>? AllTables => SqlTables;

    internal IReadOnlyCollection<string>? AllViews => SqlViews;

    internal DataStorageCache Cache { get; }

    /// <summary>
    /// Closes the connections before suppressing finalization.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        GC.SuppressFinalize(this);
    }

    #region ICachedDataStorage
    IGenericSqlite? ICachedDataStorage.Store => Connections?.Store;

    string ICachedDataStorage.DefaultTableName => MasterTable;

    public bool IsTracked(UintaObject uintaObject) => Cache.IsTracked(uintaObject);

    /// <summary>
    /// Removing by object leaves its references undisposed, whereas the overload taking a type and
    /// id disposes them by default.
    /// </summary>
    public bool StopTracking(UintaObject uintaObject) => Cache.TryRemove(uintaObject.ToKey(), uintaObject, disposeReferences: false);

    public bool StopTracking(UintaDataType type, string id, bool dispose = true) => Cache.TryRemove(new(type, id), null, dispose);

    /// <summary>
    /// Resolves the owning record first; a missing record is logged and reported as false instead
    /// of throwing, otherwise the record-based overload does the insert.
    /// </summary>
    public async Task<bool> Insert(TraitDataBase traitData, string recordId)
    {
        if(await LookupAsync<Record>(recordId) is not Record record)
        {
            Logger.LogWarning($"Failed to find record id {recordId} to insert {traitData.DataType} trait data {traitData.Id}");
            return false;
        }
        await Insert(traitData, record);
        return true;
    }

    DataStorageCache ICachedDataStorage.Cache => Cache;
    #endregion

    #region Connections and logging

    public ILogger Logger { get; }

    #endregion

    #region ITemplateStorage

    /// <inheritdoc/>
    public async Task<string[]> GetProjectHierarchy()
        => await StorageExtensions.GetProjectHierarchy(this);

    /// <inheritdoc/>
    public async Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes()
    {
        var recordTypes = await GetRecordTypes();
        // Root record types are those with no group parent.
        return [.. recordTypes.Where(t => t.GroupParentId == null)];
    }

    /// <inheritdoc/>
    public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType)
    {
        // When the map is loaded, a record type id with no table gives an empty collection instead
        // of a key lookup failure.
        if (!RecordTables?.ContainsKey(recordType.Id) == true)
        {
            return Task.FromResult<IReadOnlyCollection<RecordTypeTrait>>([]);
        }
        // One record type trait per column, in column order.
        var result = RecordTables[recordType.Id].Columns.Select(r => r.RecordTypeTrait).ToList();
        return Task.FromResult<IReadOnlyCollection<RecordTypeTrait>>(result);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query)
    {
        // Each non-null query field must match and null fields are ignored, so an empty query
        // returns every column's record type trait; for example TraitId "t1" with Index 2 keeps
        // only columns of trait t1 whose SortOrder is 2.
        var result = RecordTables!.Values
            .SelectMany(t => t.Columns)
            .Select(c => c.RecordTypeTrait)
            .Where(t =>
            {
                if (query.TraitId != null && query.TraitId != t.TraitId) return false;
                if (query.RecordTypeId != null && query.RecordTypeId != t.RecordTypeId) return false;
                if (query.Index != null && query.Index != t.SortOrder) return false;
                return true;
            })
            .ToArray();
        return Task.FromResult<IReadOnlyCollection<RecordTypeTrait>>(result);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query)
        => this.SearchTemplateData(query, CancellationToken.None);

    #endregion

    #region IDataStorage

    /// <inheritdoc/>
    public async Task Insert<T>(T data) where T : UintaObject
    {
        // Cases are tried top to bottom, so an object matching several patterns is handled by the
        // first one.
        switch (data)
        {
            case RecordTypeTrait rtt:
                await InsertRecordTypeTrait(rtt);
                break;
            case TemplateData td:
                await InsertTemplateData(td);
                break;
            case Trait trait:
                await InsertTrait(trait);
                break;
            case RecordType recordType:
                await InsertRecordType(recordType);
                break;
            case Record record:
                await InsertRecord(record);
                break;
            case Link:
                throw new NotSupportedException();
            case Setting st:
                await InsertSetting(st);
                break;
            case Attachment attachment:
                // The attachment table is created lazily on the first attachment insert.
                if(!HasAttachmentTable)
                {
                    await CreateAttachmentTable();
                }
                await AttachmentSqlHelper.Insert(this, (AttachmentEntity)attachment.ToEntity());
                break;
            // Trait data has no storage of its own here; it is written as part of its record.
            case TraitDataBase traitData:
                // Insert record data with the owning record
                throw new InvalidOperationException("TraitData must be inserted into the owning record and cannot be inserted directly");
            default:
                throw new ArgumentOutOfRangeException(nameof(UintaObject.EntityType));
        }

        // Runs only after the helper succeeded: the object is refreshed from its own entity with
        // this storage attached, then listeners get the insert event.
        data.Update(data.ToEntity(), this);
        RaiseDataInserted(new DataObjectChangedEventArgs(data, ChangeType.Insert));
    }

    /// <inheritdoc/>
    public async Task Update<T>(T data) where T : UintaObject
    {
        switch (data)
        {
            case RecordTypeTrait rtt:
                await UpdateRecordTypeTrait(rtt);
                break;
            case TemplateData td:
                await UpdateTemplateData(td);
                break;
            case Trait trait:
                await UpdateTrait(trait);
                break;
            case RecordType recordType:
                await UpdateRecordType(recordType);
                break;
            case Record record:
                // A record update is an upsert, so a record not yet stored is written as well.
                await UpsertRecord(record);
                break;
            case Link:
                throw new NotSupportedException();
            case Setting st:
                // Settings are written as insert-or-replace, so an update also creates a missing
                // setting.
                await InsertOrReplaceUintaEntityMetaData(st);
                break;
            case Attachment attachment:
                await AttachmentSqlHelper.Update(this, (AttachmentEntity)attachment.ToEntity());
                break;
            case TraitDataBase traitData:
                // Trait data is updated through its owning record, found via the cache's trait
                // data to record id mapping; trait data whose record was never cached throws.
                var recordId = Cache.TryGetRecordIdRecordTypeTraitDataId(traitData.Id) ?? throw new InvalidOperationException("Record associated to trait data not cached");
                var owningRecord = await LookupAsync<Record>(recordId) ?? throw new InvalidOperationException("Cannot find record associated to trait data");
                await Update(traitData, owningRecord);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(UintaObject.EntityType));
        }
        // Raised only when the dispatched update returned without throwing.
        RaiseDataUpdated(new DataObjectChangedEventArgs(data, ChangeType.Update));
    }

    /// <inheritdoc/>
    public async Task Delete<T>(T data) where T : UintaObject
    {
        switch (data)
        {
            case RecordTypeTrait recordTypeTrait:
                await DeleteColumn(recordTypeTrait);
                break;
            case TemplateData templateData:
                await DeleteEntityMetaData(templateData);
                break;
            case Trait trait:
                await DeleteEntityMetaData(trait);
                break;
            case RecordType recordType:
                await DeleteTable(recordType);
                break;
            case Record record:
                await DeleteRecord(record);
                break;
            case Link link:
                await DeleteLink(link);
                break;
            case Setting st:
                await DeleteEntityMetaData(st);
                break;
            case Attachment a:
                await AttachmentSqlHelper.Delete(this, a.Id);
                break;
            case TraitDataBase:
                // Insert record data with the owning record
                throw new InvalidOperationException("TraitData must be inserted into the owning record and cannot be inserted directly");
            default:
                throw new ArgumentOutOfRangeException(nameof(UintaObject.EntityType));
        }
        // The cache entry is evicted with its references disposed before listeners hear of the
        // delete.
        Cache.TryRemove(data.ToKey(), null, disposeReferences: true);
        RaiseDataDeleted(new DataObjectChangedEventArgs(data, ChangeType.Delete));
    }

    /// <inheritdoc />
    public async Task<T?> LookupReservedAsync<T>(string reservedName) where T : UintaObject
    {
        // Schema objects are searched in the in-memory table map; the first match of the requested
        // type wins and no match gives null.
        var dataType = UintaDataTypeExtensions.GetDataType<T>();
        switch (dataType)
        {
            case UintaDataType.RecordType:
                return RecordTables!
                    .Values
                    .Select(t => t.RecordType)
                    .Where(t => t.ReservedName == reservedName)
                    .OfType<T>()
                    .FirstOrDefault();

            case UintaDataType.Trait:
                return RecordTables!.Values
                    .SelectMany(t => t.Columns)
                    .Select(t => t.Trait)
                    .Where(t => t.ReservedName == reservedName)
                    .OfType<T>()
                    .FirstOrDefault();

            case UintaDataType.RecordTypeTrait:
                return RecordTables!.Values.SelectMany(t => t.Columns)
                    .Select(t => t.RecordTypeTrait)
                    .Where(t => t.ReservedName == reservedName)
                    .OfType<T>()
                    .FirstOrDefault();

            // Records need the database; with the entity table present the extended views are
            // searched, otherwise LookupRecord is called with the reserved name.
            case UintaDataType.Record:
                if (HasEntityTable)
                {
                    var record = await LookupReservedRecord(reservedName);
                    return (T?)(UintaObject?)record;
                }
                else
                {
                    return await LookupRecord(reservedName) as T;
                }

            // These data types have no reserved-name lookup and always give null.
            case UintaDataType.ProjectUser:
            case UintaDataType.TemplateData:
            case UintaDataType.Link:
            case UintaDataType.Setting:
            case UintaDataType.Attachment:
            case UintaDataType.TraitData:
            case UintaDataType.MetaData:
                return default;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Builds one select per record type that has an extended view and joins them with UNION, so
    /// for types A and B with views a single query searches both tables; the first matching row's
    /// record type and oid then drive a second query on that type's view.
    /// </summary>
    private async Task<Record?> LookupReservedRecord(string reservedName)
    {
        var queryBuilder = new StringBuilder();
        foreach (var recordTable in RecordTables!.Values)
        {
            var extendedRecordTableName = IdConventions.GetExtendedRecordTableName(recordTable.RecordType);
            var extendedRecordViewTableName = IdConventions.GetExtendedRecordViewTableName(recordTable.RecordType);
            if (SqlViews.Contains(extendedRecordViewTableName))
            {
                if (queryBuilder.Length > 0)
                {
                    queryBuilder.AppendLine(" UNION");
                }
                // The view name and record type id are literals in the SQL and the reserved name
                // is bound as the $n parameter; each row reports which record type it came from.
                queryBuilder.Append($"select '{extendedRecordViewTableName}' as view_name, '{recordTable.RecordType.Id}' as record_type, id, oid from {extendedRecordTableName} where reservedName = $n");
            }
        }
        var viewResult = await ExecuteQuery(queryBuilder.ToString(), new Dictionary<string, object> { { "$n", reservedName } }, MasterTable, default);
        // No matching row means no reserved record; with several matches only the first row
        // returned is used.
        if (viewResult.FirstOrDefault() is not JObject firstResult)
        {
            return null;
        }
        var recordTypeId = firstResult["record_type"].Value<string>();
        // The record type id from the row must be a key of RecordTables, since the indexer throws
        // for a missing key.
        var tableInfo = RecordTables![recordTypeId!];
        var recordType = tableInfo.RecordType;
        var extendedViewName = IdConventions.GetExtendedRecordViewTableName(recordType);
        // Closer, lets get the instance by rowid
        var rowIdToken = firstResult["oid"];
        // The oid from the first query selects the full row from that record type's extended view.
        var recordResult = await ExecuteQuery($"select * from [{extendedViewName}] where oid = $oid", new Dictionary<string, object> { { "$oid", rowIdToken!.Value<long>() } }, MasterTable, default);
        // The row must exist, as First throws on an empty result; columns are converted using the
        // table's record type traits.
        return await ConvertToRecord(recordResult.First(), recordType, tableInfo.Columns.Select(c => c.RecordTypeTrait).ToList());
    }

    public Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType)
        => GetTraits(recordType.Id);

    public async Task<IReadOnlyCollection<Trait>> GetTraits(string recordTypeId)
    {
        var types = await GetRecordTypeTraits(recordTypeId);
        // Several record type traits can share one trait, so duplicates are removed after
        // projecting to traits.
        return types.Select(t => t.Trait).Distinct().ToList();
    }

    #endregion
}
