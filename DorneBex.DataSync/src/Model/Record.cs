using System.Collections;
using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model;

public sealed record Record : UintaData, IRecord
{
    private bool? _archived;
    private BoundingBox _boundingBox;
    private DateTimeOffset _date;
    private LazyTraitData _lazyTraitData;
    private RecordMetaData _metaData;
    private string _name;
    private List<RecordData> _recordData;
    private StyleMetaData _style;
    private Record _subsectionParent;
    private string _subsectionParentId;
    private RecordType _recordType;

    protected override Type EqualityContract => typeof(Record);

    internal Record(RecordEntity entity, RecordType recordType, ICachedDataStorage storage)
        : base(entity, storage)
    {
        _name = entity.Name;
        _lazyTraitData = new LazyTraitData(entity.TraitDataJson);
        RecordType = recordType;
    }

    public Record(string name, RecordType recordType, IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData,
        DateTimeOffset? recordDate = null, string id = null, Record subsectionParent = null, IProjectUser ownedBy = null)
        : base(UintaDataType.Record, ownedBy, id)
    {
        _name = name;
        RecordType = recordType;
        _subsectionParent = subsectionParent;
        _lazyTraitData = new LazyTraitData(traitData.Serialize(), traitData.ToTraitDataCache())
        {
            CachedTraitData = traitData
        };

        // Date here only sets _date; the getter prefers the record date trait when one is cached.
        Date = recordDate ?? DateTimeOffset.Now;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"{nameof(Record)} {Id}:{Name}";
    }
    
    /// <inheritdoc />
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    ///     Creation date for client display
    /// </summary>
    public string DisplayCreated => LocalCreated.ToLocalTime().ToString("d");

    /// <summary>
    ///     Date for client display
    /// </summary>
    public string DisplayDate => Date.ToLocalTime().ToString("d");

    /// <summary>
    ///     Last updated date for client display
    /// </summary>
    public string DisplayUpdated => LocalUpdated.ToLocalTime().ToString("d");

    /// <summary>
    ///     Trait data dictionary that is populated by the <see cref="FetchTraitData"/> method. If this
    ///     value is not <c>null</c> then the trait data already contains all active
    ///     <see cref="Model.TraitData.TraitDataBase"/> objects without needing to query the datastore.
    ///     If this value is <c>null</c>, the trait data entity data will be deserialized and use the trait ID
    ///     rather than the RecordTypeTrait which will lead to an additional query per trait. However, to avoid
    ///     this call the <see cref="FetchTraitData"/> method first.
    /// </summary>
    public IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> CachedTraitData
    {
        get => _lazyTraitData.CachedTraitData;
        internal init
        {
            // Null clears the cache and the serialized JSON to an empty string, so FetchTraitData
            // on this copy returns null.
            if (value is null)
            {
                _lazyTraitData = new LazyTraitData(string.Empty);
                _recordData = null;
                return;
            }

            _lazyTraitData = new LazyTraitData(value.Serialize(), value.ToTraitDataCache())
            {
                CachedTraitData = value
            };
            
            // Cached RecordData objects were built from the old trait data and would be stale.
            _recordData = null;
        }
    }

    internal IReadOnlyDictionary<string, TraitDataEntity> TraitDataEntities => _lazyTraitData.TraitData;

    internal string TraitDataJson => _lazyTraitData.RawMetaData;

    public bool? Archived
    {
        get => _archived;
        init => _archived = value;
    }

    public BoundingBox BoundingBox
    {
        get => _boundingBox;
        init => _boundingBox = value;
    }

    public DateTimeOffset Date
    {
        get
        {
            // Pull from Date TraitData if available
            if (CachedTraitData is not null)
            {
                foreach (var (recordTypeTrait, traitData) in CachedTraitData)
                {
                    // The first trait flagged as the record date with a DateTimeTraitData value
                    // wins; dictionary order decides if more than one is flagged.
                    if (recordTypeTrait.MetaData?.DateMetaData?.IsRecordDate == true)
                    {
                        if (traitData is DateTimeTraitData dateTrait)
                            return dateTrait.Value;
                    }
                }
            }

            // This is a fallback that should not usually be used.
            return _date;
        }
        init => _date = value;
    }

    public RecordType RecordType
    {
        get => _recordType;
        private set => _recordType = value;
    }

    public string RecordTypeId => RecordType?.Id;

    public RecordMetaData MetaData
    {
        get => _metaData;
        init => _metaData = value;
    }

    public string Name
    {
        get => _name;
        init => _name = value;
    }

    public string Color => Style?.Color ?? RecordType.Color;

    public int Icon => Style?.Icon ?? RecordType.Icon;

    public StyleMetaData Style
    {
        get => _style;
        init => _style = value;
    }

    /// <summary>
    /// The ID of the section this record belongs to if it is a sub-section
    /// <see cref="MetaData"/> holds the record numbering value and order
    /// </summary>
    public string SubsectionParentId
    {
        get => _subsectionParentId;
        init => _subsectionParentId = value;
    }

    /// <summary>
    ///     TraitData is the data associated with the RecordType
    ///     It is represented as an <see cref="ITraitData" /> interface with the
    ///     deserialized concrete trait data type if one matches the RecordType.
    ///     If the deserialized trait value type does not match the current RecordType,
    ///     it will be represented with an <see cref="ITraitData" /> class. Use the
    ///     <see cref="EntityExtensions.ToDomainObject(DorneBex.DataSync.Model.Entity.TraitDataEntity,DorneBex.DataSync.Model.IDataStorage?)" />
    ///     extension to resolve convert to TraitData
    ///     This is populated by the <see cref="FetchTraitData" /> method
    ///     or can be accessed after the TraitData has been looked up.
    /// </summary>
    public IReadOnlyDictionary<string, ITraitData> TraitData => GetTraitDataDictionary();

    /// <summary>
    /// Active only if the record type, every cached trait, and a loaded subsection parent are
    /// active; an unloaded parent or an uncached trait set counts as active.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive =>
        RecordType.IsActive 
        && (CachedTraitData?.Keys.Any(x => !x.AllExistingRelatedObjectsAreActive) != true
        && _subsectionParent?.AllExistingRelatedObjectsAreActive != false);

    private Dictionary<string, ITraitData> GetTraitDataDictionary()
    {
        // Without the cache, values are raw TraitDataEntity objects, and callers such as
        // WithTraitDataDeleted branch on that type.
        if (CachedTraitData is null)
            return TraitDataEntities.ToDictionary(k => k.Key, k => k.Value as ITraitData);

        return CachedTraitData.ToDictionary(k => k.Key.Id, v => v.Value as ITraitData);
    }

    /// <summary>
    ///     Get any geospatial trait data on this record by querying the datastore.
    /// </summary>
    public async Task<IReadOnlyCollection<RecordData<GeoSpatialTraitData>>> FetchGeoSpatialTraitData()
    {
        // if we've already called FetchTraitData, then the values are already in the cached trait data
        if (_lazyTraitData.CachedTraitData != null)
        {
            return _lazyTraitData.CachedTraitData
                .Where(kv => kv.Value is GeoSpatialTraitData)
                .Select(kv => new RecordData<GeoSpatialTraitData>(this, kv.Key.Trait, kv.Key, (GeoSpatialTraitData)kv.Value, Storage))
                .ToArray();
        }

        // Invalid JSON gives null here, and this method returns null rather than an empty list.
        var traitDataEntities = DeserializeTraitDataEntities();
        if (traitDataEntities == null)
            return null;

        // get any geospatial data
        var geoTraitData = new List<RecordData<GeoSpatialTraitData>>();

        // Deleted geospatial entries are skipped and traits that cannot be found are logged and
        // left out, so the result can be shorter than the stored data.
        foreach (var data in traitDataEntities.Where(d => d.Value.DataType == DataType.GeoSpatial))
        {
            // Without storage nothing can be resolved, so the method returns null, not a partial
            // list.
            if (Storage == null)
                return null;

            if (!data.Value.Deleted)
            {
                var trait = await Storage.LookupAsync<RecordTypeTrait>(data.Key);

                if (trait == null)
                {
                    Storage.Logger.LogWarning("Failed to find associated geospatial record type trait " + data.Key);
                }
                else
                {
                    var traitData = (GeoSpatialTraitData)await TransformTraitDataEntityToBase(data.Value, trait, Storage);
                    geoTraitData.Add(new RecordData<GeoSpatialTraitData>(this, trait, traitData,  Storage));
                }
            }
        }

        return geoTraitData;
    }

    /// <summary>
    ///     Fetch serialized trait data from the database and push it through the record type
    ///     trait hierarchy
    /// </summary>
    public async Task<IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>> FetchTraitData(bool includeDeleted = false)
    {
        // if the cached data has been populated, just resuse it. nothing should have
        // changed from initialization otherwise as this thing tracks its own entity
        if (_lazyTraitData.CachedTraitData != null && !includeDeleted)
            return _lazyTraitData.CachedTraitData;

        // No JSON returns null rather than an empty dictionary; callers such as
        // RemoveOrphanedOrDeletedTraitData use the result without a null check.
        if (string.IsNullOrEmpty(_lazyTraitData.RawMetaData))
        {
            Storage?.Logger.LogWarning("No trait data found");
            return null;
        }

        if (Storage == null)
        {
            throw new InvalidOperationException(
                $"Cannot lookup trait data on Record '{Name}' because it did not come from the storage");
        }

        var storage = Storage;
        var allTraitData = new Dictionary<RecordTypeTrait, TraitDataBase>();
        var traitDataEntities = DeserializeTraitDataEntities() ?? new Dictionary<string, TraitDataEntity>();

        foreach (var (key, traitData) in traitDataEntities)
        {
            if (traitData.Deleted && !includeDeleted)
                continue;

            // Lookup order is direct ID, then the capitalised reserved name, then the reserved
            // key, then a query by trait ID and record type; the first match wins and entries that
            // match none are skipped.
            var recordTypeTrait = await storage.LookupAsync<RecordTypeTrait>(key) ??
                                  await FallbackRecordTypeTraitLookup(storage, key);

            // not found by key, look it up by trait and record type instead
            if (recordTypeTrait == null)
            {
                storage.Logger.LogWarning("Failed to find RecordTypeTrait " + key +
                                          " referenced by record " + Id);
                var traits = await storage.GetRecordTypeTraits(
                    new RecordTraitQuery(traitData.TraitId, this.RecordTypeId));
                recordTypeTrait = traits.FirstOrDefault();
                if (recordTypeTrait == null)
                {
                    storage.Logger.LogWarning("RecordTypeTrait match not found for trait data");
                    continue;
                }
            }

            // A type mismatch between stored data and trait is logged and the data type of the
            // trait wins, so values are read as the trait's type.
            var traitDataBase = await TransformTraitDataEntityToBase(traitData, recordTypeTrait, storage);

            allTraitData.Add(recordTypeTrait, traitDataBase);
        }

        // only cache the result when deleted trait data was not requested
        if (!includeDeleted)
            _lazyTraitData.CachedTraitData = allTraitData;

        return allTraitData;
    }

    /// <summary>
    /// If the specified trait is deleted, returns a copy of the deleted values.
    /// </summary>
    /// <param name="traitId">Trait ID to pull deleted values for</param>
    /// <returns></returns>
    public object[] GetDeletedTraitDataValues(string traitId)
    {
        var traitDataEntities = DeserializeTraitDataEntities() ?? new Dictionary<string, TraitDataEntity>();

        var traitData = traitDataEntities.Values.FirstOrDefault(x => x.TraitId == traitId);
        return traitData?.Deleted == true
            ? traitData.GetValues()
            : null;
    }
    
    private IReadOnlyDictionary<string, TraitDataEntity> DeserializeTraitDataEntities()
    {
        try
        {
            return _lazyTraitData.TraitData;
        }
        catch (Newtonsoft.Json.JsonReaderException ex)
        {
            Storage?.Logger.LogWarning($"Record {Id} has invalid trait data json: {_lazyTraitData.RawMetaData}");
            Storage?.Logger.LogError(ex, "Record has invalid trait data JSON");
            return null;
        }
    }
    
    private async Task<TraitDataBase> TransformTraitDataEntityToBase(TraitDataEntity traitData,
        RecordTypeTrait recordTypeTrait, ICachedDataStorage storage)
    {
        if (recordTypeTrait.Trait.DataType != traitData.DataType)
        {
            storage.Logger.LogError(
                $"TraitData type {traitData.DataType} does not match RecordTypeTrait {recordTypeTrait.Trait.DataType}");
            traitData = traitData with { DataType = recordTypeTrait.Trait.DataType };
        }
        
        storage.Cache.MapTraitDataId(this, traitData.Id);
        return await storage.Cache.GetOrCreate<TraitDataBase>(traitData, storage);
    }

    private static async Task<RecordTypeTrait> FallbackRecordTypeTraitLookup(ITemplateStorage storage, string key)
    {
        storage.Logger.LogWarning("Fallback RecordTypeTrait lookup for ID: " + key);
        // Upper-cases only the first character, for example "location" becomes "Location"; an
        // empty key throws IndexOutOfRangeException.
        var reservedName = char.ToUpperInvariant(key[0]) + key.Substring(1);
        return await storage.LookupAsync<RecordTypeTrait>(reservedName) ??
                              await storage.LookupReservedAsync<RecordTypeTrait>(key);
    }
    
    /// <summary>
    /// Fetch the related section if this is a subsection.
    /// </summary>
    public async Task<Record> FetchSubsectionParent()
    {
        // A parent loaded in memory is preferred; otherwise the ID is looked up, and a null
        // Storage with a set ID throws NullReferenceException.
        if (_subsectionParent != null)
            return _subsectionParent;

        if (_subsectionParentId == null)
            return null;

        return await Storage.LookupAsync<Record>(_subsectionParentId);
    }

    /// <summary>
    /// Populates a list of RecordData objects based on the cached trait data or deserializing the entities and then
    /// finding the matching <see cref="RecordTypeTrait"/> from storage.
    /// </summary>
    /// <returns>A list of the RecordData read from the record entity</returns>
    public async Task<IReadOnlyList<RecordData>> FetchRecordData()
    {
        // Once built, the list is reused until an update, a copy or disposal clears it.
        if (_recordData is not null)
            return _recordData;

        var traitLookup = await FetchTraitData() ?? new Dictionary<RecordTypeTrait, TraitDataBase>();

        var recordData = new List<RecordData>(traitLookup.Count);

        foreach (var kv in traitLookup)
        {
            recordData.Add(ToRecordData(kv));
        }

        _recordData = recordData;

        return recordData;
    }

    /// <summary>
    /// Used for cloning a Record and adding the specified TraitData. If the TraitData already exists in the Record,
    /// the TraitData will be replaced with the provided TraitData value.
    /// This should be used in modifying a record for updating rather than modifying an existing record.
    /// Once modifications are complete, call <see cref="IProjectTemplate.CommitRecord"/>  to persist the changes.
    /// </summary>
    /// <param name="recordTypeTrait">The RecordTypeTrait reference to add.</param>
    /// <param name="traitData">The TraitData to add.</param>
    /// <returns>A copy of the Record with the added TraitData</returns>
    /// <exception cref="InvalidOperationException">If the recordTypeId or traitId don't match recordTypeTrait values</exception>
    public Record With(RecordTypeTrait recordTypeTrait, TraitDataBase traitData)
    {
        // Both checks run before any copying, so a mismatched trait or record type leaves this
        // record untouched.
        if (recordTypeTrait.RecordTypeId != RecordTypeId)
        {
            throw new InvalidOperationException(
                $"Record type must match. Cannot update record with recordType ID {RecordTypeId} with one that has RecordTypeId {recordTypeTrait.RecordTypeId}.");
        }

        if (traitData.TraitId != recordTypeTrait.TraitId)
        {
            throw new InvalidOperationException(
                $"Cannot add {traitData.Trait.DataType} trait {traitData.Trait.Name} ({traitData.TraitId}) to {recordTypeTrait.Trait.DataType} recordTypeTrait {recordTypeTrait.Trait.Name} ({recordTypeTrait.TraitId})");
        }

        // A mutable copy is made so the original record's parsed dictionary is never changed.
        var traitDataEntities = _lazyTraitData.TraitData
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        // Add or Replace TraitData in TraitDataEntities
        traitDataEntities[recordTypeTrait.Id] = traitData.Entity;

        Dictionary<RecordTypeTrait, TraitDataBase> copiedCachedTraitData = null;

        // Similarly, replace the trait data cache if it is populated, otherwise the returned object will fail on trait data lookup
        // We copy the dictionary because the cached project from MAUI has the dictionary locked.
        if (_lazyTraitData.CachedTraitData != null)
        {
            copiedCachedTraitData = _lazyTraitData.CachedTraitData.ToDictionary(kv => kv.Key, kv => kv.Value);
            // Replaces by RecordTypeTrait key equality; if the trait data changes that key's hash,
            // an old entry could remain.
            copiedCachedTraitData[recordTypeTrait] = traitData;
        }

        // Storage is cleared on the copy, so FetchTraitData on it throws once the cache is null,
        // and FetchSubsectionParent with only an ID fails; a new event manager keeps the copy's
        // events apart from the original's.
        return this with { _lazyTraitData = new LazyTraitData(traitDataEntities.Serialize(), traitDataEntities) { CachedTraitData = copiedCachedTraitData }, _recordData = null, Storage = null, EventManager = new UintaObjectEventManager() };
    }

    public T GetCustomMetaData<T>(string key)
    {
        return MetaData.GetCustomMetaData<T>(key, Storage?.Logger);
    }

    /// <summary>
    /// Converts this record to a MutableRecord instance for editing.
    /// </summary>
    /// <returns>Mutable Record</returns>
    public Task<MutableRecord> ToEditableObject()
    {
        return MutableRecord.Create(this);
    }

    /// <summary>
    /// Replaces the trait data object on a record with one from a different storage object. This is used
    /// to replace data that did not exist when the record was created, or is being applied from a conversion.
    /// </summary>
    /// <param name="traitData">The TraitData to replace with.</param>
    /// <returns>A copy of the Record with the new TraitData</returns>
    /// <exception cref="InvalidOperationException">If no existing TraitData with the same ID is found</exception>
    public Record ReplaceTraitData(TraitDataBase traitData)
    {
        var traitDataEntities = _lazyTraitData.TraitData;

        var updatedTraitData = new Dictionary<string, TraitDataEntity>();
        bool traitDataFound = false;
        foreach (var kv in traitDataEntities)
        {
            // Matches on the trait data's own ID, not the RecordTypeTrait key; every matching
            // entry is replaced and stamped with the current Unix time in milliseconds.
            if (kv.Value.Id == traitData.Id)
            {
                var entity = traitData.Entity with { Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds() };

                updatedTraitData[kv.Key] = entity;
                traitDataFound = true;
            }
            else
            {
                updatedTraitData[kv.Key] = kv.Value;
            }
        }

        if (!traitDataFound)
            throw new InvalidOperationException($"No existing {traitData.DataType} trait data found to replace or update");

        // The result has no CachedTraitData, so trait values are resolved again from storage on
        // the next fetch; Storage is kept, unlike With.
        return this with { _lazyTraitData = new LazyTraitData(updatedTraitData.Serialize(), updatedTraitData), EventManager = new UintaObjectEventManager() };
    }
    
    /// <summary>
    /// Replaces the TraitData with a RecordTypeTrait id and deconstructs into new TraitDataBase
    /// object with its own ID.
    /// Ideal for scenarios when the trait is being assigned a new RecordTypeTrait id due to assigning
    /// a new RecordType to a Record. Behavior is constrained to only replacing existing TraitData objects.
    /// </summary>
    /// <param name="recordTypeTrait">The recordTypeTrait to update. This must exist and have the same trait ID as the TraitData provided.</param>
    /// <param name="traitData">The TraitData to replace.</param>
    /// <returns>Updated Record object with TraitData replace</returns>
    /// <exception cref="InvalidOperationException">If there is no TraitData to replace</exception>
    public Record ReplaceTraitData(RecordTypeTrait recordTypeTrait, TraitDataBase traitData)
    {
        if (recordTypeTrait.RecordTypeId != RecordTypeId)
        {
            throw new InvalidOperationException(
                $"Record type must match. Cannot update record with recordType ID {RecordTypeId} with one that has RecordTypeId {recordTypeTrait.RecordTypeId}.");
        }

        if (traitData.TraitId != recordTypeTrait.TraitId)
        {
            throw new InvalidOperationException(
                $"Cannot add {traitData.Trait.DataType} trait {traitData.Trait.Name} ({traitData.TraitId}) to {recordTypeTrait.Trait.DataType} recordTypeTrait {recordTypeTrait.Trait.Name} ({recordTypeTrait.TraitId})");
        }

        var traitDataEntities = _lazyTraitData.TraitData;

        var updatedTraitData = new Dictionary<string, TraitDataEntity>();
        bool traitDataFound = false;
        foreach (var kv in traitDataEntities)
        {
            // Matches on the RecordTypeTrait key and keeps the existing entity ID, so the entry's
            // identity survives the replacement.
            if (kv.Key == recordTypeTrait.Id)
            {
                traitDataFound = true;
                // place the value back in with the id of the existing entry
                var newEntity = traitData.Copy(kv.Value.Id);

                updatedTraitData[kv.Key] = newEntity.Entity;
            }
            else
            {
                updatedTraitData[kv.Key] = kv.Value;
            }
        }

        if (!traitDataFound)
            throw new InvalidOperationException($"No existing {traitData.DataType} trait data found to replace or update");

        // CachedTraitData is dropped on the result, so callers must fetch again to see the
        // replaced value as a domain object.
        return this with {_lazyTraitData = new LazyTraitData(updatedTraitData.Serialize(), updatedTraitData), _recordData = null, EventManager = new UintaObjectEventManager()};
    }

    protected override UintaObject OnCopy(UintaObject copy)
    {
        if (copy is Record recordCopy)
        {
            // Every trait data entity gets a new ID so the copy never shares trait data identities
            // with the source record.
            var copied = recordCopy._lazyTraitData.ToDictionary(k => k.Key, 
                v => v.Value with { Id = UintaId.New() });

            var newRecord = recordCopy with
            {
                _lazyTraitData = new LazyTraitData(copied.Serialize(), copied),
                _recordData = null,
                Storage = Storage
            };

            // CachedTraitData is set after the "with" because newRecord holds a fresh
            // LazyTraitData; each cached value is copied with the new entity ID so cache and JSON
            // agree, and GetId throws KeyNotFoundException if a cached key has no entity in the
            // JSON.
            newRecord._lazyTraitData.CachedTraitData = recordCopy._lazyTraitData.CachedTraitData?.ToDictionary(k => k.Key,
                v => v.Value.Copy<TraitDataBase>(GetId(v, copied)));

            return newRecord;
        }

        return base.OnCopy(copy);
    }

    private string GetId(KeyValuePair<RecordTypeTrait, TraitDataBase> original,
        Dictionary<string, TraitDataEntity> copied)
    {
        return copied[original.Key.Id].Id;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the cache and the record data list are cleared; the raw JSON stays so values
            // can still be parsed.
            _lazyTraitData.CachedTraitData = null;
            _recordData = null;
        }

        base.Dispose(disposing);
    }
    
    /// <inheritdoc />
    internal override bool OnUpdate(UintaEntity entity, ICachedDataStorage storage)
    {
        var recordEntity = (RecordEntity)entity;

        // A null current RecordTypeId is allowed to take any value from the entity; once set it
        // cannot change through an update.
        if (recordEntity.RecordTypeId != RecordTypeId && RecordTypeId != null)
            throw new InvalidOperationException("RecordType ID cannot be changed for an existing record");
        
        bool hasChanged = false;

        // The non-short-circuit "|" keeps any earlier true value; the comparison is always
        // evaluated.
        hasChanged = _name != recordEntity.Name | hasChanged;
        _name = recordEntity.Name;

        if (recordEntity.MinY.HasValue && recordEntity.MinX.HasValue && recordEntity.MaxY.HasValue && recordEntity.MaxX.HasValue)
        {
            var boundingBox = new BoundingBox(recordEntity.MinY.Value, recordEntity.MinX.Value, recordEntity.MaxY.Value, recordEntity.MaxX.Value);

            hasChanged = _boundingBox != boundingBox | hasChanged;
            _boundingBox = boundingBox;
        }
        else
        {
            // Clearing a box that was set does not mark the record as changed.
            _boundingBox = null;
        }
        
        var newMetaData = recordEntity.DeserializeMetaData();

        if (_archived != recordEntity.Archived || _metaData != newMetaData ||
            _date != recordEntity.RecordDate || _style != recordEntity.Style)
        {
            _archived = recordEntity.Archived;
            _metaData = newMetaData;
            _date = recordEntity.RecordDate;
            _style = recordEntity.Style;
            hasChanged = true;
        }


        if (_subsectionParentId != recordEntity.SubsectionParentId)
        {
            hasChanged = true;
            _subsectionParentId = recordEntity.SubsectionParentId;

            // The parent object is refreshed from cache when a new ID is set; if the ID
            // becomes null the previous _subsectionParent object is cleared.
            if (_subsectionParentId != null)
            {
                _subsectionParent = storage.TryGetFromCache<Record>(_subsectionParentId);
            }
            else
            {
                _subsectionParent = null;
            }
        }

        // Rebuilds trait data when the JSON changed or when any cached value has become inactive,
        // so stale domain objects are not kept.
        if (_lazyTraitData?.RawMetaData != recordEntity.TraitDataJson || _lazyTraitData?.CachedTraitData != null && _lazyTraitData.CachedTraitData.Any(x => !x.Value.IsActive))
        {
            hasChanged = true;

            var newTraitData = new LazyTraitData(recordEntity.TraitDataJson);
            if (_lazyTraitData?.CachedTraitData is not null)
            {
                foreach (var (key, traitData) in _lazyTraitData.CachedTraitData)
                {
                    // Cached entries whose key is missing from the new JSON are neither updated
                    // nor disposed here; they only drop out because the cache is then not reused.
                    if (newTraitData.TryGetValue(key.Id, out var newEntity))
                    {
                        // Same ID means the same domain object, so it is updated in place; a
                        // changed ID means a new entity replaced it and the old object is
                        // disposed.
                        if (traitData.Id == newEntity.Id)
                        {
                            traitData.Update(newEntity, storage);

                            if (newEntity.Deleted)
                            {
                                traitData.Dispose();
                            }
                            else
                            {
                                storage.Cache.TrackDomainObject(traitData, this);
                            }
                        }
                        else
                        {
                            if (!traitData.Entity.Deleted)
                            {
                                storage.Logger.LogWarning(
                                    $"Trait Data ID is being changed to {newEntity.Id} but previous value {traitData.Id}({traitData.DisplayText}) was not deleted");
                            }

                            storage.Logger.LogDebug(
                                $"{key.Trait.Name} TraitData object ID changed for record {this.Name}({this.Id}) from {traitData.Id} to {newEntity.Id}");
                            // This can occur in conjunction with calculated trait storage if the trait was changed during calculator updates.
                            traitData.Dispose();
                        }
                    }

                }

                // The old cache is reused only if it still matches the new JSON one to one and
                // every entry is active and not deleted; otherwise CachedTraitData stays null and
                // the next FetchTraitData rebuilds it.
                if (newTraitData.Count == _lazyTraitData.CachedTraitData.Count && _lazyTraitData.CachedTraitData.All(t =>
                        newTraitData.ContainsKey(t.Key.Id) &&
                        t.Value.IsActive && 
                        !t.Value.Entity.Deleted))
                {
                    newTraitData.CachedTraitData = _lazyTraitData.CachedTraitData;
                }
            }
            _lazyTraitData = newTraitData;

            _recordData = null;
        }
            
        return hasChanged;
    }

    private RecordData ToRecordData(KeyValuePair<RecordTypeTrait, TraitDataBase> arg)
    {
        // Builds RecordData of the concrete trait data type at runtime, so the RecordData<T>
        // constructor must accept record, trait, RecordTypeTrait, value and storage in that order.
        var recordDataType = typeof(RecordData<>).MakeGenericType(arg.Value.GetType());

        return (RecordData)Activator.CreateInstance(recordDataType, this, arg.Value.Trait, arg.Key, arg.Value, arg.Key.Storage ?? RecordType.Storage);
    }

    internal async Task<Record> RemoveOrphanedOrDeletedTraitData()
    {
        // Serializes only the resolved non-deleted entries, so orphaned or deleted entries are
        // dropped from the JSON.
        var allTraitData = CachedTraitData ?? await FetchTraitData();

        var updatedLazyTraitData =
            new LazyTraitData(allTraitData.Serialize(), allTraitData.ToSerializableDictionary());

        return this with { _lazyTraitData = updatedLazyTraitData };
    }

    /// <summary>
    /// Creates a copy of a record with the specified tait data deleted. Does not remove the RecordTypeTrait
    /// if it was already associated with the RecordType and was overridden to record. 
    /// If TraitData does not exist on this record, it will return this Record without alterations.
    /// </summary>
    /// <param name="toDelete">RecordTypeTrait to delete</param>
    /// <returns>Updated Record object with deleted TraitData</returns>
    public Record WithTraitDataDeleted(RecordTypeTrait toDelete)
    {
        if (!TraitData.ContainsKey(toDelete.Id))
        {
            Storage?.Logger.LogDebug("Record already does not have a RecordTypeTrait " + toDelete.Id);
            return this;
        }

        var currentData = TraitData[toDelete.Id];

        // A resolved value is soft-deleted through With, which keeps the entry, clears its values
        // and stamps the update time.
        if (currentData is TraitDataBase traitDataBase) // datatype matches
        {
            return With(toDelete, traitDataBase with
            {
                Entity = traitDataBase.Entity with
                {
                    Deleted = true, ValuesArrayJson = null, DisplayText = null,
                    Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                }
            });
        }

        // Only a raw entity is left when the cache is empty; the entry is flagged deleted and the
        // cache is cleared so it is rebuilt later.
        if (currentData is TraitDataEntity) // data type mismatch, deleting all trait data
        {
            var traitData = _lazyTraitData.TraitData.ToDictionary(kv => kv.Key, kv =>
                kv.Key == toDelete.Id ? kv.Value with { Deleted = true, ValuesArrayJson = null } : kv.Value);

            var lazyTraitData = new LazyTraitData(traitData.Serialize(), traitData);

            return this with { CachedTraitData = null, _recordData = null, _lazyTraitData = lazyTraitData };
        }

        throw new InvalidOperationException("Unable to remove trait data from record");
    }

    /// <summary>
    /// Replaces a RecordType of a record while reattempting conversion of existing TraitData along with changing the
    /// RecordTypeTrait ID against the new RecordType will automatically convert and reassign the data if the TraitIDs all align. If record
    /// values do not match, then a RecordTypeTrait from the new RecordType with the same trait name
    /// and value type must also exist otherwise any data for RecordTypeTraits that do not exist will be flagged as
    /// deleted without applying any changes to the value.
    /// TraitData must be retrieved in advance, otherwise conversion values will fail to apply as we don't attempt to
    /// resolve the data on conversion.
    /// </summary>
    /// <param name="newRecordType">RecordType to replace</param>
    /// <param name="storage">Storage object used for creating new objects that are deriven off of the old one. 
    /// This will typically be the same storage object that the RecordType came from.</param>
    /// <param name="onConvertTraitData">Handler to receive a callback to process any conversion or data overrides in
    /// the cases where the trait does not exist or is just choosing to change the trait value type.
    /// This will also need to be used for changes from Photo to PhotoCollection and Signature to SignatureCollection trait types.
    /// Parameters passed in are the existing TraitData, the new RecordTypeTrait, and this instance of a record.
    /// </param>
    /// <returns>Updated record with the new record type and migrated trait data</returns>
    /// <exception cref="NotSupportedException">If there is a mismatch in Value types and no conversion is specified</exception>
    public async Task<Record> ChangeRecordType(RecordType newRecordType, IDataStorage storage,
        Func<TraitDataBase, RecordTypeTrait, Record, Task<(bool success, TraitDataBase convertedData, RecordTypeTrait alteredRecordTypeTrait)>> onConvertTraitData = null)
    {
        var newTraits = (await storage.GetRecordTypeTraits(newRecordType)).ToList();

        var reassignedTraitData = new Dictionary<string, TraitDataEntity>();

        async Task<bool> ReattemptTraitDataReassignment(TraitDataEntity traitDataEntity, RecordTypeTrait recordTypeTrait)
        {
            if (onConvertTraitData is not null)
            {
                var dataId = traitDataEntity.Id;
                // A cached value with this ID is used when present; otherwise the domain
                // object is built from the entity.
                var original = CachedTraitData?.Values.FirstOrDefault(t => t.Id == dataId);
                if (original == null)
                {
                    original =
                        (TraitDataBase)await traitDataEntity.ToDomainObject(Storage ?? storage as ICachedDataStorage ?? throw new ArgumentNullException());
                }
                var alteredTraitData = await onConvertTraitData(original, recordTypeTrait, this);

                if (alteredTraitData.success)
                {
                    if (alteredTraitData.convertedData is not null)
                    {
                        // Use converted data
                        traitDataEntity = alteredTraitData.convertedData.Entity;
                        recordTypeTrait = alteredTraitData.alteredRecordTypeTrait ?? recordTypeTrait;
                    }
                    else
                    {
                        // Delete trait data
                        storage.Logger.LogWarning("Removing trait data as part of record type migration");

                        // Delete trait data, no need to add to list because it will remove any non-existent data later
                        return true;
                    }
                }
            }

            if (recordTypeTrait == null)
                return false;

            if (traitDataEntity.TraitId != recordTypeTrait.TraitId)
            {
                traitDataEntity = traitDataEntity with { TraitId = recordTypeTrait.TraitId };
            }

            reassignedTraitData[recordTypeTrait.Id] = traitDataEntity;
            // Removing the trait stops two trait data entries from mapping to the same target
            // trait.
            newTraits.Remove(recordTypeTrait);
            return true;
        }

        // Brute force iterating over all trait data
        foreach (var traitData in TraitDataEntities)
        {
            // The first match on trait ID or reserved name is taken, then reserved name on the
            // trait, then name, data type and value type.
            var matchingRecordTypeTrait =
                newTraits.FirstOrDefault(rt => 
                    rt.TraitId == traitData.Value.TraitId || rt.ReservedName == traitData.Value.TraitId);

            if (matchingRecordTypeTrait == null)
            {
                var lookupStorage = Storage ?? storage;
                var originalTrait = await lookupStorage.LookupAsync<Trait>(traitData.Value.TraitId);
                if (originalTrait is not null)
                {
                    // look up the candidate RecordTypeTrait by the reserved name
                    matchingRecordTypeTrait = newTraits.FirstOrDefault(rt =>
                            rt.Trait.ReservedName == traitData.Value.TraitId) ??
                        // look for a match by trait name, data type and value type
                        newTraits.FirstOrDefault(rt =>
                            rt.Trait.Name == originalTrait.Name &&
                            rt.Trait.DataType == originalTrait.DataType &&
                            rt.Trait.ValueType == originalTrait.ValueType);
                }
            }

            var reattemptSuccessful = await ReattemptTraitDataReassignment(traitData.Value, matchingRecordTypeTrait);
            // One entry that cannot be matched or converted aborts the whole change and no record
            // is returned.
            if (!reattemptSuccessful)
                throw new NotSupportedException(
                    "Cannot change record types if matching traits aren't present on target record type and a conversion is not specified");
        }


        // Construct new object
        var record = this with
        {
            RecordType = newRecordType, _lazyTraitData =
                new LazyTraitData(reassignedTraitData.Serialize(),
                    reassignedTraitData),
            _recordData = null
        };

        return record;
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("DisplayCreated = ");
        builder.Append(this.DisplayCreated);
        builder.Append(", DisplayDate = ");
        builder.Append(this.DisplayDate);
        builder.Append(", DisplayUpdated = ");
        builder.Append(this.DisplayUpdated);
        builder.Append(", CachedTraitData = ");
        builder.Append(this.CachedTraitData);
        builder.Append(", Archived = ");
        builder.Append(this.Archived);
        builder.Append(", BoundingBox = ");
        builder.Append(this.BoundingBox);
        builder.Append(", Date = ");
        builder.Append(this.Date);
        builder.Append(", RecordType = ");
        builder.Append(this.RecordType);
        builder.Append(", RecordTypeId = ");
        builder.Append(this.RecordTypeId);
        builder.Append(", MetaData = ");
        builder.Append(this.MetaData);
        builder.Append(", Name = ");
        builder.Append(this.Name);
        builder.Append(", Color = ");
        builder.Append(this.Color);
        builder.Append(", Icon = ");
        builder.Append(this.Icon);
        builder.Append(", Style = ");
        builder.Append(this.Style);
        builder.Append(", SubsectionParentId = ");
        builder.Append(this.SubsectionParentId);
        builder.Append(", TraitData = ");
        builder.Append(this.TraitData);
        return true;
    }
    
    public bool Equals(Record other)
    {
        // Compares fields, so trait data counts as equal when its raw JSON matches, and the cached
        // RecordData list is compared by reference.
        return ReferenceEquals(this, other) || base.Equals(other) && Nullable.Equals(_archived, other._archived) && EqualityComparer<BoundingBox>.Default.Equals(_boundingBox, other._boundingBox) && _date.Equals(other._date) && _lazyTraitData.Equals(other._lazyTraitData) && EqualityComparer<RecordMetaData>.Default.Equals(_metaData, other._metaData) && _name == other._name && EqualityComparer<List<RecordData>>.Default.Equals(_recordData, other._recordData) && EqualityComparer<StyleMetaData>.Default.Equals(_style, other._style) && EqualityComparer<Record>.Default.Equals(_subsectionParent, other._subsectionParent) && _subsectionParentId == other._subsectionParentId && EqualityComparer<RecordType>.Default.Equals(RecordType, other.RecordType);
    }
    
    private Record(Record original) : base(original)
    {
        _archived = original._archived;
        _boundingBox = original._boundingBox;
        _date = original._date;
        // The copy constructor shares the same LazyTraitData instance, so writing CachedTraitData
        // on a copy is visible to the original unless the copy replaces _lazyTraitData.
        _lazyTraitData = original._lazyTraitData;
        _metaData = original._metaData;
        _name = original._name;
        _recordData = original._recordData;
        _style = original._style;
        _subsectionParent = original._subsectionParent;
        _subsectionParentId = original._subsectionParentId;
        _recordType = original._recordType;
    }
    
    
    /// <summary>
    /// Wraps the serialized trait data JSON and parses it on demand; keys are RecordTypeTrait IDs.
    /// CachedTraitData is mutable and is shared by reference between record copies made with
    /// "with".
    /// </summary>
    private sealed class LazyTraitData : IReadOnlyDictionary<string, TraitDataEntity>
    {
        private IReadOnlyDictionary<string, TraitDataEntity> _traitData;
        
        public LazyTraitData(string rawMetaData, IReadOnlyDictionary<string, TraitDataEntity> deserializedTraitData = null)
        {
            _traitData = deserializedTraitData;
            RawMetaData = rawMetaData;
        }
        
        public IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> CachedTraitData { get; set; }
        
        public string RawMetaData { get; }

        /// <summary>
        /// Deserialization is deferred until first access, so malformed JSON surfaces as a
        /// JsonReaderException here rather than in the constructor; DeserializeTraitDataEntities
        /// catches it for that reason.
        /// </summary>
        public IReadOnlyDictionary<string, TraitDataEntity> TraitData => _traitData ?? (_traitData = DeserializeMetaData(RawMetaData));

        public int Count => TraitData.Count;

        public bool ContainsKey(string key)
        {
            return TraitData.ContainsKey(key);
        }

        public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out TraitDataEntity value)
        {
            return TraitData.TryGetValue(key, out value);
        }

        public TraitDataEntity this[string key] => TraitData[key];

        public IEnumerable<string> Keys => TraitData.Keys;

        public IEnumerable<TraitDataEntity> Values => TraitData.Values;

        public IEnumerator<KeyValuePair<string, TraitDataEntity>> GetEnumerator()
        {
            return TraitData.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((LazyTraitData)obj);
        }

        public override int GetHashCode()
        {
            return RawMetaData.GetHashCode();
        }

        private bool Equals(LazyTraitData other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Equality and hashing use only the raw JSON, so two instances with the same JSON but
            // different CachedTraitData compare equal, and record equality follows that rule.
            return RawMetaData == other.RawMetaData;
        }
        
        private IReadOnlyDictionary<string, TraitDataEntity> DeserializeMetaData(string rawMetaData)
        {
            // Caches the parsed result in _traitData, so the JSON is parsed at most once per
            // instance; a null or empty raw string makes Json.NET return null, and every
            // dictionary member then throws on that null.
            return _traitData ?? (_traitData = JsonConvert.DeserializeObject<Dictionary<string, TraitDataEntity>>(rawMetaData, JsonSerializeHelper.SerializerSettings));
        }
    }
}
