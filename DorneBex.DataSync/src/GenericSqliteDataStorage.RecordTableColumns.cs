using System.Dynamic;
using System.Linq.Expressions;
using Humanizer;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync;

/// <inheritdoc cref="ICachedDataStorage"/>
/// <summary>
/// An Sqlite backed cache of records and other UINTA data.
/// </summary>
/// <remarks>
/// Creates an Sqlite based UINTA data cache.
/// </remarks>
public partial class GenericSqliteDataStorage : ICachedDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Determines whether a full replace (delete followed by insert) is needed for a record table
    /// rather than an insert or replace due to a change in record trait data types.
    /// </summary>
    /// <param name="recordType">The <see cref="RecordType" /> whose table is checked.</param>
    /// <param name="recordsOnly">When true, the columns of the record type's own table are not considered.</param>
    /// <returns>True if a full replace is needed, otherwise false.</returns>
    private async Task<bool> DependentTraitTypeDataIsDirty(RecordType recordType, bool recordsOnly)
    {
        // Any table whose type names this record type as group or subsection parent forces a full
        // replace. The type's own table counts only when recordsOnly is false and it already has
        // columns.
        if (RecordTables.Values.Any(t =>
                t.RecordType.GroupParentId == recordType.Id
                || t.RecordType.SubsectionParentId == recordType.Id
                || !recordsOnly && t.RecordType == recordType && t.Columns.Count > 0)) return true;

        // Without a SQL table for this type there is nothing to rebuild.
        if (SqlTables?.ContainsKey(recordType.Id) != true) return false;

        if (!RecordTables.ContainsKey(recordType.Id)) return false;

        // A count-only search over this one record type decides the result. Existing rows make a
        // plain insert-or-replace unsuitable.
        var query = new RecordQuery
        {
            QueryMetaData = new QueryMetaData { CountOnly = true},
            RecordTypeFilters = new [] { recordType.Id },
        };

        var result = await SearchRecords(query);
        
        // The count is read back from the query's metadata, not from the search result. A null
        // count yields false.
        return query.QueryMetaData?.Count > 0;
    }

    /// <summary>
    /// Creates or updates a record entry in the record type table row for the specified <paramref name="record" />.
    /// </summary>
    /// <param name="record">The <see cref="Record" /> object with updated field data.</param>
    private async Task UpdateRecordTableColumns(Record record)
    {
        // Both the table map and the connection must be set up before a row can be written.
        if (SqlTables == null || Connections == null)
        {
            throw new InvalidOperationException();
        }

        // The extended table must exist before the INSERT below can target it.
        await EnsureExtendedRecordMetaDataTableCreated(record);

        var tableName = IdConventions.GetExtendedRecordTableName(record.RecordType);

        var recordMaybeWithoutData = (RecordEntity)record.ToEntity();

        // Trait data is blanked so that it is not copied into the extended columns.
        recordMaybeWithoutData = recordMaybeWithoutData with {TraitDataJson = string.Empty};

        var recordJson = JObject.FromObject(recordMaybeWithoutData);
        
        // Trait data and version are dropped from the JSON, so only plain record fields become
        // columns.
        recordJson.Remove("traitData");
        recordJson.Remove("version");
        
        try
        {
            var (columns, values, arguments) = GetColumnValuesSql(recordJson);
            // The row id comes from the record, so a later save of the same record replaces its
            // row instead of adding one.
            var sql = $"INSERT OR REPLACE INTO [{tableName}] ([oid],[{columns}]) VALUES ({IdConventions.GetRowIdFromRecord(record)},{values})";
            await Connections.ExecuteAsync(sql, arguments.ToArray());
        }
        catch (SQLiteException e)
        {
            // The SQLite message is logged, then the exception is rethrown so the caller still
            // sees the failure.
            Logger.LogWarning(e, e.SqliteMessage);                
            throw;
        }
    }

    /// <summary>
    /// Query the cache or the database asynchronously with knowledge of which table to query.
    /// </summary>
    /// <typeparam name="T">The type of model returned from the table.</typeparam>
    /// <param name="id">The identifier of the record to retrieve. This is usually a uinta GUID</param>
    /// <returns>Null if the record does not exist or an existing instance of the object.</returns>
    public async Task<T?> LookupAsync<T>(string id) where T : UintaObject
    {
        // see if object is already in the cache
        var dic = Cache.TryGetCacheObject<T>(id);
        if (dic != null)
        {
            // A cached record that is disposed, or whose record type is disposed, is treated as
            // not found.
            if (dic is Record record && (record.IsDisposed || record.RecordType.IsDisposed)) return null;
            return dic;
        }

        // Cache hits are served above without a database. Every other lookup needs the connection.
        if (Connections == null)
        {
            throw new InvalidOperationException("Database not initialized");
        }

        switch (UintaDataTypeExtensions.GetDataType<T>())
        {
            case UintaDataType.ProjectUser:
                return await GetUser(id) is { } user ? (T)(object)new ProjectUser(user) : null;
            case UintaDataType.RecordTypeTrait:
            {
                var recordTypeTrait = LookupRecordTypeTrait(id);
                if (recordTypeTrait == null) return null;
                Cache.TrackDomainObject(recordTypeTrait, this);
                return (T)(object)recordTypeTrait;
            }
            case UintaDataType.TemplateData:
                return await LookupUintaEntity<T>(id);
            case UintaDataType.Record:
                return (T?)(object?)await LookupRecord(id);
            case UintaDataType.Trait:
            {
                var trait = GetTrait(id);
                // Traits are looked up in the entity table only when that table exists.
                if (trait == null && HasEntityTable)
                {
                    trait = await LookupUintaEntity<Trait>(id);
                }

                if (trait == null) return null;
                Cache.TrackDomainObject(trait, this);
                return (T)(object)trait;
            }
            case UintaDataType.Link:
                // Links are served from the cache only. A cache miss returns null.
                return Cache.TryGetCacheObject<T>(id);
            case UintaDataType.Setting:
                return await LookupUintaEntity<T>(id);
            case UintaDataType.Attachment:
                return (T?)(object?)await LookupAttachment(id);
            case UintaDataType.TraitData:
            {
                // Trait data is reached through its owning record, whose id comes from the trait
                // data id. The record's data is fetched first if it is not yet loaded.
                var recordId = IdConventions.GetRecordIdFromTraitDataId(id);
                var owner = await LookupAsync<Record>(recordId);
                if (owner != null && owner.CachedTraitData == null)
                {
                    await owner.FetchRecordData();
                }

                return owner?.CachedTraitData?.Values.OfType<T>().FirstOrDefault(traitData => traitData.Id == id);
            }
            case UintaDataType.MetaData:
                return null;
            case UintaDataType.Undefined:
                throw new InvalidOperationException("Cannot lookup undefined type");
            case UintaDataType.RecordType:
                // Record types are resolved from the in-memory table map, not from the database.
                return RecordTables.ContainsKey(id) ? (T)(object)RecordTables[id].RecordType : null;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
