/*
 * Answers questions about record types, traits and their relationships, mostly from the in-memory
 * RecordTables map, and goes to SQLite only when real row data matters. GetTraits and
 * GetRelationships read only table and column metadata. HasData runs count queries, and
 * LookupRecordByName searches table by table through SearchRecords. GetRelationships uses
 * IsDescendent to reduce related record types to their topmost ancestors. BatchUpsert inserts
 * objects one by one inside a single Connections transaction callback. Most methods read
 * RecordTables or Connections with no null check, so the storage must be initialized first.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DorneBex.DataSync;

public partial class GenericSqliteDataStorage : ICachedDataStorage
{
    public Task<IReadOnlyCollection<Model.Trait>> GetTraits(TraitQuery query)
    {
        // Columns from every table are flattened, so a trait used by three tables shows up three
        // times. Distinct collapses the copies before Take, so Limit counts distinct traits rather
        // than columns.
        var traits = RecordTables.Values
            .SelectMany(t => t.Columns)
            .Select(c => c.Trait)
            .Where(t => {
                // A null field on the query means that criterion is not applied.
                if (query.DataType != null && query.DataType != t.DataType)
                    return false;
                if (query.ValueType != null && query.ValueType != t.ValueType)
                    return false;
                if (query.MetaDataContains != null)
                {
                    // This is a plain substring test on the serialized metadata text.
                    var metaDataStr = t.MetaData?.Serialize();
                    // A trait with no metadata gives null here, and the `!= true` test then
                    // rejects it.
                    if (metaDataStr?.Contains(query.MetaDataContains) != true)
                        return false;
                }
                if (query.RelatedRecordTypeId != null)
                {
                    if (t.RelatedRecordTypeId != query.RelatedRecordTypeId)
                        return false;
                }
                return true;
            })
            .Distinct()
            .Take(query.Limit ?? int.MaxValue)
            .ToArray();

        // The work is done synchronously and the Task only wraps the array.
        return Task.FromResult<IReadOnlyCollection<Model.Trait>>(traits);
    }

    /// <summary>
    /// Get the child record types of a record type
    /// </summary>
    /// <param name="recordType">The parent record type</param>
    /// <param name="recurse">If true, get the child record types recursively</param>
    public Task<IReadOnlyCollection<Model.RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false)
    {
        return Task.FromResult(GetChildRecordTypesInternal(recordType, recurse));
    }

    public Task<IReadOnlyCollection<Model.RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false)
    {
        // The id is not checked before this indexer is used, unlike in
        // GetRecordTypeTraits(string), which returns an empty result for an unknown id.
        var recordType = RecordTables[recordTypeId].RecordType;
        return GetChildRecordTypes(recordType, recurse);
    }

    public Task<IReadOnlyCollection<Model.RecordType>> GetLeafRecordTypes(RecordType recordType)
    {
        // Passes this instance, so the shared extension logic calls back into this storage's own
        // queries.
        return StorageExtensions.GetLeafRecordTypes(this, recordType);
    }

    public Task<IReadOnlyCollection<Model.RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType)
    {
        return StorageExtensions.GetChildRecordTypesWithRelationship(this, recordType, relatedRecordType);
    }

    /// <summary>
    /// Get all the user created record types
    /// </summary>
    public Task<IReadOnlyList<RecordType>> GetRecordTypes()
    {
        // This is the only method here that checks RecordTables for null explicitly.
        if (RecordTables == null)
        {
            throw new InvalidOperationException("Database not initialized");
        }
        // Returns a list copied at call time, in the order RecordTables enumerates.
        IReadOnlyList<RecordType> result = RecordTables.Values.Select(t => t.RecordType).ToList();
        return Task.FromResult(result);
    }


    public Task<bool> HasData(RecordTypeTrait recordTypeTrait)
    {
        // Passes the record type id through, so only that one table is examined.
        return HasData(recordTypeTrait.Trait, recordTypeTrait.RecordTypeId);
    }

    public async Task<bool> HasData(Trait trait, string? recordTypeId = null)
    {
        // An unopened connection is reported as having no data rather than raising an error.
        if (Connections == null)
        {
            return false;
        }

        System.Collections.Generic.IEnumerable<TableInfo> recordTables;

        if (recordTypeId != null)
        {
            // An unknown record type id answers false rather than throwing.
            if (!RecordTables.ContainsKey(recordTypeId))
            {
                return false;
            }
            recordTables = new[] { RecordTables[recordTypeId] };
        }
        else
        {
            // With no record type given, the candidates are the tables that have a column for this
            // trait; the sequence is evaluated lazily by the loop below.
            recordTables = RecordTables.Values.Where(t => t.Columns.Any(a => a.Trait == trait));
        }

        int tableCount = 0;
        foreach (var kv in recordTables)
        {
            tableCount++;
            // This is the second time through the loop, and so the trait is probably a property on the RecordType
            // which means it will exist in every SQLite record table.
            if (recordTypeId == null && tableCount > 1)
            {
                // This returns true before any query runs on the second table. If the trait sits
                // on two tables and the first one's count was 0, the answer is still true.
                return true;
            }
            // A record type can be known without its SQL table existing yet, so that table
            // contributes nothing.
            if (SqlTables?.ContainsKey(kv.RecordType.Id) != true)
            {
                Logger.LogDebug($"{kv.RecordType.Id} does not exist as an SQL table so {trait.ToColumnName()} does not have data");
                continue;
            }
            // Table and column names are bracket-quoted, and only rows with a non-null value in
            // the trait's column are counted.
            var query = $"select count(*) from [{kv.RecordType.Id}] where [{trait.ToColumnName()}] IS NOT NULL";
            Logger.LogDebug($"SQL HAS DATA: {query}");
            // The first table with a count above zero ends the search.
            long count = await Connections.ExecuteScalarAsync<long>(query);
            if (count > 0)
            {
                return true;
            }
        }
        return false;
    }

    public Task<bool> IsDescendent(RecordType recordType, string recordTypeId)
    {
        return DataStorage.IsDescendent(this, recordType, recordTypeId);
    }

    public async Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType)
    {
        // Both this method and GetExternalRelationships run the whole GetRelationships computation
        // and keep only one half of the tuple.
        return (await GetRelationships(recordType)).recordTypes;
    }

    public async Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType)
    {
        return (await GetRelationships(recordType)).relationships;
    }

    /// <summary>
    /// Get all of the relationships that can be created from this record type
    /// </summary>
    /// <param name="recordType">The record type of the record we want to find related records for</param>
    public async Task<(IReadOnlyList<RecordType> recordTypes, IReadOnlyList<RecordTypeTrait> relationships)> GetRelationships(RecordType recordType)
    {
        // If no column anywhere has a Link data type, returns empty at once, even for traits that
        // have a RelatedRecordTypeId.
        if (!RecordTables.Values.Any(t => t.Columns.Any(c => c.Trait.DataType == DataType.Link)))
        {
            return (Array.Empty<RecordType>(), Array.Empty<RecordTypeTrait>());
        }

        // Get all of the relationship traits
        List<Trait> relationshipTraits = RecordTables.Values.SelectMany(t => t.Columns.Select(c => c.Trait)).Where(t => t.RelatedRecordTypeId != null || t.DataType == DataType.Link).Distinct().ToList();
        // Holds one entry per column across all tables, which is the per-record-type form of each
        // trait.
        List<RecordTypeTrait> recordTypeTraits = RecordTables.Values.SelectMany(t => t.Columns.Select(c => c.RecordTypeTrait)).ToList();

        List<RecordTypeTrait> candidateRecordTypeTraits = new List<RecordTypeTrait>();
        foreach (var relationshipTrait in relationshipTraits)
        {
            // If no related record type was specified, we need to look at all the reocrd type traits of this trait
            if (relationshipTrait.RelatedRecordTypeId == null)
            {
                // An untargeted link trait matches only columns whose own RelatedRecordTypeId
                // equals this record type's id exactly, with no descendant check.
                candidateRecordTypeTraits.AddRange(recordTypeTraits.Where(t => t.TraitId == relationshipTrait.Id && t.RelatedRecordTypeId == recordType.Id).ToList());
                continue;
            }

            // A trait-level target that equals this record type, or that IsDescendent places it
            // under, makes every column using that trait a candidate.
            if (relationshipTrait.RelatedRecordTypeId == recordType.Id || await IsDescendent(recordType, relationshipTrait.RelatedRecordTypeId))
            {
                var traits = recordTypeTraits.Where(t => t.TraitId == relationshipTrait.Id).ToList();
                candidateRecordTypeTraits.AddRange(traits);
            }
        }

        // Now actually filter the ones that point to a record type this record is related to skipping this one if this recourd type is a child of the related record type
        List<RecordTypeTrait> relationships = new List<RecordTypeTrait>();
        List<RecordType> relatedRecordTypes = new List<RecordType>();
        foreach (RecordTypeTrait? relationship in candidateRecordTypeTraits)
        {
            // Candidates are checked again at the column level; a column with no target always
            // passes.
            if (relationship.RelatedRecordTypeId == null || await IsDescendent(recordType, relationship.RelatedRecordTypeId))
            {
                relationships.Add(relationship);

                // The related type collected is the record type that owns the linking column, not
                // the link's target.
                RecordType? relatedRecordType = relationship.RecordType;
                if (!relatedRecordTypes.Contains(relatedRecordType))
                {
                    // A type is left out when IsDescendent places it under a type already
                    // collected. Because this depends on order, a child collected before its
                    // parent stays, which the pass below handles.
                    bool parentInList = false;
                    foreach (var potentialParent in relatedRecordTypes)
                    {
                        if (await IsDescendent(relatedRecordType, potentialParent.Id))
                        {
                            parentInList = true;
                            break;
                        }
                    }
                    if (!parentInList)
                    {
                        relatedRecordTypes.Add(relatedRecordType);
                    }
                }
            }
        }

        // filter the child forms that have a parent form in the list
        List<RecordType> distinctRelatedRecordTypes = relatedRecordTypes.Distinct().ToList();

        // Seeds the result with the collected types that have no GroupParentId.
        List<RecordType> finalForms = distinctRelatedRecordTypes.Where(f => f.GroupParentId == null).ToList();

        // Each distinct type is added unless IsDescendent places it under one already in
        // finalForms; finalForms grows as this loop runs, so types added earlier also count.
        foreach (RecordType? recordTypeB in distinctRelatedRecordTypes)
        {
            bool parentInList = false;
            foreach (var potentialParent in finalForms)
            {
                if (await IsDescendent(recordTypeB, potentialParent.Id))
                {
                    parentInList = true;
                    break;
                }
            }
            if (!parentInList)
            {
                finalForms.Add(recordTypeB);
            }
        }

        return (finalForms, relationships);
    }

    public IDataStorage GetDataStorage()
    {
        return this;
    }

    public event System.EventHandler<DataObjectChangedEventArgs> DataChanged;
    public DateTime LastLocalChange { get; protected set; }

    public Task BatchUpsert<T>(IEnumerable<T> dataObjects, bool updateOperationQueue, bool? reinitializeOperationQueue = null) where T : UintaObject
    {
        // The queue flags are ignored and the objects are simply inserted.
        return BatchUpsert(dataObjects);
    }

    public bool IsInitialized { get; private set; }

    public T TryGetFromCache<T>(string id) where T : class, IUintaData
    {
        // The cache category is derived from T.
        return TryGetFromCache<T>(UintaDataTypeExtensions.GetDataType<T>(), id);
    }
    public T TryGetFromCache<T>(UintaDataType entityType, string id) where T : class
    {
        // Reads only the cache; a miss does not fall back to the database.
        return Cache.TryGetCacheObject<T>(entityType, id);
    }

    public IProjectUser CurrentUser { get; private set; }

    public ProjectTemplateInfo ProjectTemplateInfo { get; private set; }

    public LocalStorageInfo StorageInfo { get; private set; }

    public int? ProjectSrid { get; private set; }

    /// <summary>
    /// These project datum values are fixed, and the update method below always throws.
    /// </summary>
    public VerticalDatum ProjectVerticalDatum => VerticalDatum.ReceiverOrthometric;

    public GeoidModelReference? ProjectGeoidModel => null;

    public Task UpdateProjectVerticalDatumAsync(VerticalDatum datum, GeoidModelReference geoidModel)
    {
        throw new NotSupportedException("Generic SQLite storage does not support a project vertical datum.");
    }


    public async Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string recordTypeId)
    {
        // An unknown id gives an empty collection instead of an exception.
        if (!RecordTables.ContainsKey(recordTypeId))
        {
            return Array.Empty<RecordTypeTrait>();
        }
        var recordType = RecordTables[recordTypeId].RecordType;
        return await GetRecordTypeTraits(recordType);
    }

    public async Task<RecordTypeTrait?> GetRecordTypeTrait(RecordType recordType, Trait trait, int index)
    {
        // Filters by trait id, record type id and index, and returns the first match or null.
        var traits = await GetRecordTypeTraits(new RecordTraitQuery(trait.Id, recordType.Id, index));
        return traits.FirstOrDefault();
    }

    public Task<IProjectUser?> GetUser(string userId)
    {
        // Only the current user can be resolved; any other id gives null.
        var user = userId == CurrentUser?.Id ? CurrentUser : null;
        return Task.FromResult(user);
    }

    public async Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : UintaObject
    {
        // Unlike HasData, a missing connection here is an error.
        if (Connections == null)
        {
            throw new InvalidOperationException("Database connection not initialized");
        }

        // All inserts run inside the one callback passed to StartOrContinueTransaction, so they
        // are grouped by that call.
        await Connections.StartOrContinueTransaction(async () =>
        {
            foreach (T d in dataobjects)
            {
                // Inserts are awaited one after another, in the order the input gives.
                await Insert(d);
            }
        });

    }

    public async Task<Record?> LookupRecordByName(string name)
    {
        string nameColumn = "name";
        // Tables are tried in the order _recordTables enumerates, and the first table that yields
        // a record decides the result.
        foreach (var recordTableKv in _recordTables)
        {
            // Look for people forms: they are special
            string tableName = recordTableKv.Value.RecordType.GetExtendedRecordTableName();
            // A table with an extended record table uses record-name search instead of a column
            // match, and falls through to the label check if that search finds nothing.
            if (SqlTables?.ContainsKey(tableName) == true)
            {
                RecordQuery query = new RecordQuery() { RecordTypeFilters = new[] { recordTableKv.Key }, RecordNameSearch = true, SearchString = name };
                var records = await SearchRecords(query);
                if (records.Count > 0)
                {
                    return records.First();
                }
            }

            // Find the label column,, If there isn't one, look for a column named "name"
            // check the column name and or the logical name
            var labelColumn = recordTableKv.Value.Columns.FirstOrDefault(c => c.RecordTypeTrait.IsLabel);

            // Column and trait names are lowercased before comparing, but NameOverride and
            // ReservedName must equal "name" exactly, so a column "Name" matches while a
            // NameOverride of "Name" does not.
            labelColumn ??= recordTableKv.Value.Columns.FirstOrDefault(c => {
                if (c.Column.Name.ToLowerInvariant() == nameColumn)
                {
                    return true;
                }
                if (c.Trait.Name.ToLowerInvariant() == nameColumn)
                {
                    return true;
                }
                if (c.RecordTypeTrait.MetaData?.NameOverride == nameColumn)
                {
                    return true;
                }
                if (c.Trait.ReservedName == nameColumn)
                {
                    return true;
                }
                if (c.RecordTypeTrait.ReservedName == nameColumn)
                {
                    return true;
                }
                return false;
            });
            if (labelColumn != null)
            {
                // Requires the label value to equal the given name exactly.
                RecordQuery query = new RecordQuery() { RecordTypeFilters = new[] { recordTableKv.Key }, TraitFilters = new[] { new TraitFilter(labelColumn.Trait.Id, name) { Comparison = Comparison.Equal } } };
                var records = await SearchRecords(query);
                if (records.Count > 0)
                {
                    return records.First();
                }
            }
        }
        // Null means no table produced a match.
        return null;
    }
}
