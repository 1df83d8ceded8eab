/*
 * Read-side queries for the storage: they pull entity rows from the local sync tables, map each
 * row to a shared domain object through Cache.GetOrCreate, and in some paths filter the results in
 * memory. Relationship lookups check the cache first and store what they fetch back into it. Trait
 * data searches narrow the candidate records with a text test on each record's TraitDataJson, then
 * load and filter the parsed trait data. Close clears the initialized flag, the project settings
 * and the whole cache before raising Closed, and the raw count queries run SQL directly against
 * Store.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DorneBex.DataSync.Exceptions;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync;
public partial class DataStorage : IDisposable, IAsyncDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage
{
    /// <summary>
    /// Returns the forms and record-type traits related to a record type. A cached pair is returned
    /// when present; on a miss the record type computes them through this storage and the result is
    /// cached, so later calls for the same type skip the fetch until Close resets the cache.
    /// </summary>
    public async Task<(IReadOnlyList<RecordType>, IReadOnlyList<RecordTypeTrait>)> GetRelationships(RecordType recordType)
    {
        if (Cache.TryGetRelatedRecordTypes(recordType, out (IReadOnlyList<RecordType> Forms, IReadOnlyList<RecordTypeTrait> RecordTypeTraits) results))
        {
            return results;
        }

        Logger.LogDebug($"Fetching relationships to {recordType.Name}");
        var relationships = await recordType.GetRelationships(this);
        // The result is cached before returning so repeated calls for this record type hit the
        // cache.
        Cache.AddOrUpdateRelatedRecordTypes(recordType, relationships);
        Logger.LogDebug($"Found {relationships.Item1.Count} forms and {relationships.Item2.Count} recordType-traits that relate to {recordType.Name}");
        return (relationships.Item1, relationships.Item2);
    }

    public bool IsInitialized { get; private set; }


    /// <summary>
    /// An id that does not resolve to a RecordType gives an empty collection rather than an
    /// exception.
    /// </summary>
    public async Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string recordTypeId)
    {
        if (await LookupAsync<RecordType>(recordTypeId) is not RecordType recordType)
        {
            return [];
        }

        return await recordType.FetchRecordTypeTraits();

    }

    /// <summary>
    /// Forwards to the two-argument overload with true; derived classes can override this default.
    /// </summary>
    public virtual Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : UintaObject
        => BatchUpsert(dataobjects, true);

    /// <summary>
    /// Retrieves a <see cref="Record"/> that has the given name.   Due to current naming restrictions in WSL there
    /// should only ever be at most 1 form with that name, so if multiple are returned log a warning.
    /// </summary>
    /// <returns>The form object, or null if there is no form with that name.</returns>
    public async Task<Record?> LookupRecordByName(string name)
    {
        // Stop macro substitution
        var query = RecordTable.Where(f => f.Name == name.Replace("@", "@@"));
        // Matching entities go through the cache, so a row already loaded comes back as the same
        // Record instance.
        var entities = await query.ToEnumerableAsync();
        var forms = await Cache.GetOrCreate<Record>(entities, this);
        // Zero matches give null; with duplicates a warning is logged and the first match is still
        // returned.
        switch (forms.Count)
        {
            case 0:
                return null;
            case > 1:
                Logger.LogWarning($"WSL Notification: The form named '{name}' appears to have been either opened and saved using the older WSL Form Designer, or was imported using Tools | Restore from Hand Held. There are now duplicate copies of this form in WSL, which can cause unintended behavior. To correct this, remove all but one of the revisions within WSL Workbench and then restart. [F17097]");
                break;
        }

        return forms.First();
    }

    /// <summary>
    /// There are two ways to source the data. With RecordId set, only that record's trait data of
    /// type T is loaded. Without it, a TraitId or TraitDataId is required, and records whose
    /// TraitDataJson text contains that id are scanned. Both paths then apply the same in-memory
    /// filters in order: TraitId, TraitDataId, display text, then Limit. Example: RecordId set,
    /// TraitId "t1", Limit 2 gives the first two items of that record with TraitId "t1".
    /// </summary>
    public async Task<ICollection<T>> GetTraitData<T>(TraitDataQuery queryData)
        where T : TraitDataBase
    {
        IEnumerable<T> traitData;
        if (queryData.RecordId is not null)
        {
            if (await LookupAsync<Record>(queryData.RecordId) is not Record record)
            {
                return Array.Empty<T>();
            }

            var allTraitData = await record.FetchTraitData(false);
            traitData = allTraitData.Values.OfType<T>();
        }
        else
        {
            if (queryData.TraitId is not null)
            {
                // Contains is a plain substring test on the JSON, so a record matches if the id
                // appears anywhere in it. The exact TraitId filter below drops the items that do
                // not carry that trait.
                var recordEntities = RecordTable
                    .Where(r => r.TraitDataJson.Contains(queryData.TraitId))
                    .ToAsyncEnumerable();

                traitData = await FilterTraitData<T>(queryData, recordEntities);
            }
            else if (queryData.TraitDataId is not null)
            {
                // This branch runs only when TraitId is null, so TraitDataId is the key used to
                // narrow the records.
                var recordEntities = RecordTable
                    .Where(r => r.TraitDataJson.Contains(queryData.TraitDataId))
                    .ToAsyncEnumerable();

                traitData = await FilterTraitData<T>(queryData, recordEntities);
            }
            else
            {
                // A query with none of RecordId, TraitId or TraitDataId set ends here.
                throw new NotImplementedException("Cannot yet search trait data without a record ID or trait ID specified.");
            }

            Logger.LogDebug($"Finished generic {typeof(T)} query");
        }

        // These filters apply on both paths; on the RecordId path they are the only filtering
        // done.
        if (queryData.TraitId is not null)
        {
            traitData = traitData.Where(t => t.TraitId == queryData.TraitId);
        }
        if (queryData.TraitDataId is not null)
        {
            traitData = traitData.Where(t => t.Id == queryData.TraitDataId);
        }
        if (queryData.DisplayValueSearchText is not null)
        {
            // Items with null DisplayText are excluded. The match is case-insensitive under the
            // current culture.
            traitData = traitData.Where(t => t.DisplayText is not null && t.DisplayText.Contains(queryData.DisplayValueSearchText, StringComparison.CurrentCultureIgnoreCase));
        }
        if (queryData.Limit is not null)
        {
            traitData = traitData.Take(queryData.Limit.Value);
        }

        // ToArray runs the lazy filter chain once and returns a fixed snapshot.
        return traitData.ToArray();
    }


    /// <summary>
    /// Streams the candidate records and skips any whose raw JSON lacks the TraitDataId or the
    /// search text, compared case-insensitively. Only the records that pass are built through the
    /// cache and have their trait data of type T loaded, so these cheap text checks avoid building
    /// records that cannot match.
    /// </summary>
    private async Task<IEnumerable<T>> FilterTraitData<T>(TraitDataQuery queryData, IAsyncEnumerable<RecordEntity> records)
        where T : TraitDataBase
    {
        var timer = Stopwatch.StartNew();
        var traitData = new List<T>();
        await foreach (var recordEntity in records)
        {
            if (queryData.TraitDataId is not null && !recordEntity.TraitDataJson.Contains(queryData.TraitDataId))
            {
                continue;
            }

            if (queryData.DisplayValueSearchText is not null && !recordEntity.TraitDataJson.Contains(queryData.DisplayValueSearchText, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }

            var record = await Cache.GetOrCreate<Record>(recordEntity, this);
            var allTraitData = await record.FetchTraitData(false);

            var recordTraitData = allTraitData.Values.OfType<T>();

            // When IsFirst is TrueOrNull, only the first T item of each record is kept.
            if (queryData.IsFirst == BooleanColumnQuery.TrueOrNull)
            {
                recordTraitData = recordTraitData.Take(1);
            }

            traitData.AddRange(recordTraitData);

            // With a null Limit the lifted comparison is false, so the scan runs to the end.
            // Example: Limit 3, with each record contributing 2 items. After the second record the
            // list holds 4, which is more than 3, so the loop stops. The caller's Take then trims
            // the result to 3.
            if (traitData.Count > queryData.Limit && queryData.Limit is not null)
            {
                break;
            }
        }

        // A scan longer than 100 ms is logged as an error to flag slow queries.
        if (timer.ElapsedMilliseconds > 100)
        {
            Logger.LogError($"Look into where this is being used, because it's an inefficient trait data query {timer.ElapsedMilliseconds}");
        }
        return traitData;
    }

    /// <summary>
    /// Returns the trait data of every type for this trait by querying on its id alone.
    /// </summary>
    public async Task<ICollection<TraitDataBase>> GetTraitData(Trait trait)
    {
        return await GetTraitData<TraitDataBase>(new TraitDataQuery { TraitId = trait.Id });
    }


    /// <summary>
    /// The query is lazy: nothing is read until the caller enumerates, and each row is mapped
    /// through the cache as it arrives.
    /// </summary>
    public IAsyncEnumerable<Record> GetRecords(RecordType recordType)
    {
        var records = RecordTable.Where(r => r.RecordTypeId == recordType.Id).ToAsyncEnumerable();
        return records
            .SelectAwait(async recordEntity => await Cache.GetOrCreate<Record>(recordEntity, this));
    }



    /// <summary>
    /// Chooses the table from T's data type and streams every row. Most branches map rows through
    /// the cache so each row yields its shared instance. Attachment and TraitData throw
    /// NotSupportedException, Undefined and MetaData throw ArgumentException, and any other value
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public IAsyncEnumerable<T> FetchAll<T>() where T : UintaObject
    {
        switch (UintaDataTypeExtensions.GetDataType<T>())
        {
            // Users are wrapped in a new ProjectUser on each enumeration rather than taken from
            // the cache; OfType converts them to T.
            case UintaDataType.ProjectUser:
                return UserTable
                    .Select(u => new ProjectUser(u))
                    .ToAsyncEnumerable()
                    .OfType<T>();
            case UintaDataType.RecordType:
                return RecordTypeTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this));
            case UintaDataType.Trait:
                return TraitTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this));
            case UintaDataType.RecordTypeTrait:
                return RecordTypeTraitTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this));
            case UintaDataType.TemplateData:
                return TemplateDataTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this));
            case UintaDataType.Record:
                return RecordTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this));
            case UintaDataType.Link:
                return LinkTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this));
            case UintaDataType.Setting:
                return SettingTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this));
            case UintaDataType.Attachment:
            case UintaDataType.TraitData:
                throw new NotSupportedException();
            case UintaDataType.Undefined:
            case UintaDataType.MetaData:
                throw new ArgumentException("Invalid type", nameof(T));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// <inheritdoc cref="FetchAll{T}"/>
    /// </summary>
    public IAsyncEnumerable<T> FetchWhere<T>(Func<T, bool> predicate) where T : UintaObject
    {
        // The predicate runs in memory after each row is built, so every row of the table is
        // loaded and cached even if it fails the test.
        switch (UintaDataTypeExtensions.GetDataType<T>())
        {
            case UintaDataType.ProjectUser:
                return UserTable
                    .Select(u => new ProjectUser(u))
                    .ToAsyncEnumerable()
                    .OfType<T>()
                    .Where(predicate);
            case UintaDataType.RecordType:
                return RecordTypeTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            case UintaDataType.Trait:
                return TraitTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            case UintaDataType.RecordTypeTrait:
                return RecordTypeTraitTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            case UintaDataType.TemplateData:
                return TemplateDataTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            case UintaDataType.Record:
                return RecordTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            case UintaDataType.Link:
                return LinkTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            case UintaDataType.Setting:
                return SettingTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            // Unlike FetchAll, this method serves attachments.
            case UintaDataType.Attachment:
                return AttachmentTable
                    .ToAsyncEnumerable()
                    .SelectAwait(async f => await Cache.GetOrCreate<T>(f, this))
                    .Where(predicate);
            case UintaDataType.TraitData:
                throw new NotSupportedException();
            case UintaDataType.Undefined:
            case UintaDataType.MetaData:
                throw new ArgumentException("Invalid type", nameof(T));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Determines if the given recordType ID is a descendent of the given record's record type.
    /// </summary>
    public async Task<bool> IsDescendent(Record record, string recordTypeId)
    {
        // Checks against the record's own RecordType.
        return await IsDescendent(record.RecordType, recordTypeId);
    }

    public event EventHandler Initialized;

    public event EventHandler? Closed;

    /// <summary>
    /// Closes the store only when one is set; otherwise it does nothing.
    /// </summary>
    protected virtual async Task DrainStoreAsync()
    {
        if (Store is { } store)
        {
            await store.CloseAsync().ConfigureAwait(false);
        }
    }


    /// <summary>
    /// Steps run in this order: the flag is cleared, the path is dropped, the client is closed,
    /// project settings return to their defaults, and the cache is reset. Closed is raised last, so
    /// handlers see a fully reset state.
    /// </summary>
    public virtual void Close()
    {
        if (ActiveDatabasePath is not null)
        {
            Logger.LogDebug("Closing " + ActiveDatabasePath);
        }

        IsInitialized = false;
        this.ActiveDatabasePath = null;
        CloseDataSyncClient();
        ProjectSrid = null;
        ProjectVerticalDatum = VerticalDatum.ReceiverOrthometric;
        ProjectGeoidModel = null;
        // The cached objects and relationships are discarded, so after reopening everything is
        // read again from the store.
        Cache.ResetAll();
        RaiseClosed();
    }

    /// <summary>
    /// Maps T to its data type and table name, then counts the rows in that table.
    /// </summary>
    public Task<long> GetLocalCount<T>() where T : UintaData
    {
        var type = UintaDataTypeExtensions.GetDataType<T>();
        var tableName = type.ToTableName();
        return GetLocalCount(tableName);
    }

    public async Task<long> GetLocalCount(string tableName)
    {
        // The table name is quoted as an SQL identifier, with any embedded double quotes doubled.
        // The count is read from the column named after its expression text, in the first result
        // row.
        IList<JObject> results = await Store!.ExecuteQueryAsync(tableName, "select count(1) from \"" + tableName.Replace("\"", "\"\"") + "\"", null);
        var recordCount = results.First().Value<long>("count(1)");
        Logger.LogDebug($"{recordCount} data objects exist in table {tableName}");
        return recordCount;
    }

    public event EventHandler<DataObjectChangedEventArgs> DataInserted;
    public event EventHandler<DataObjectChangedEventArgs> DataDeleted;
    public event EventHandler<DataObjectChangedEventArgs> DataUpdated;

    /// <summary>
    /// Hands the query to RecordQueryHelper.Search together with this storage.
    /// </summary>
    public Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token = null)
        => RecordQueryHelper.Search(queryData, this, token);

    /// <summary>
    /// Builds a RecordQuery from the loose arguments. A null originRecord leaves RecordId null, and
    /// passing no record types gives an empty filter array.
    /// </summary>
    public Task<IReadOnlyList<Record>> SearchRecords(Record? originRecord, string searchString = null, SortOption sortOption = SortOption.Name, bool descending = false, int? limit = null, CancellationToken? token = null, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, params RecordType[] recordTypes)
        => SearchRecords(new RecordQuery
        {
            RecordId = originRecord?.Id,
            Limit = limit,
            RecordTypeFilters = recordTypes.Select(f => f.Id).ToArray(),
            SearchString = searchString,
            SortOption = sortOption,
            Descending = descending,
            StartDate = startDate,
            EndDate = endDate
        }, token);
}
