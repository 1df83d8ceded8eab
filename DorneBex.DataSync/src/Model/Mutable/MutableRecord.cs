/*
 * Holds an editable copy of a Record and turns the edits back into an immutable Record. The
 * constructors either copy the fields of an existing Record or take a name, record type, trait
 * data and date, and they always wrap the trait data in a MutableRecordData. Create is the async
 * path from a stored record: it fetches the trait data, including deleted entries, before calling
 * the private constructor. ToImmutableObject compares the result with Original and returns the
 * existing instance when nothing changed. Color and Icon fall back from Style to the RecordType,
 * and BoundingBox is recomputed from the geospatial trait data on every read.
 */
using System.Runtime.CompilerServices;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableRecord : MutableUintaData<Record>, IRecord
{
    /// <summary>
    /// The last Record returned while Original is active, so repeated calls that build an equal
    /// Record hand back the same instance.
    /// </summary>
    private Record _lastImmutableState;
    private MutableRecordData _data;
    private bool? _archived;
    private DateTimeOffset _date;
    private RecordType? _recordType;
    private RecordMetaData? _metaData;
    private string _name;
    private StyleMetaData? _style;
    private string? _subsectionParentId;

    protected override Type EqualityContract => typeof(MutableRecord);

    /// <summary>
    /// Explicit traitData wins over original.CachedTraitData; Create passes null when the record
    /// has no Storage, so the cached data is used instead.
    /// </summary>
    private MutableRecord(Record original, IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>? traitData) : base(original)
    {
        Date = original.Date;
        RecordType = original.RecordType;
        MetaData = original.MetaData;
        Name = original.Name;
        Style = original.Style;
        SubsectionParentId = original.SubsectionParentId;
        Data = (traitData ?? original.CachedTraitData).ToMutableData();
    }

    public MutableRecord() : this(null, null, [], DateTimeOffset.Now) {}

    public MutableRecord(string? name, RecordType recordType, IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData, DateTimeOffset date) 
        : this(name, recordType, traitData.ToMutableData(), date) {}

    /// <summary>
    /// A MutableRecordData argument is used as it is rather than wrapped again. Without a date, the
    /// first record-date trait value is used, or else the current time, and either is passed
    /// through ToMillisecondPrecision.
    /// </summary>
    public MutableRecord(string? name, RecordType? recordType, Dictionary<RecordTypeTrait, IMutableTraitData>? traitData = null, DateTimeOffset? date = null)
    {
        Name = name;
        RecordType = recordType;
        Data = traitData as MutableRecordData ?? new MutableRecordData(traitData ?? []);
        Date = (date ?? GetDefaultDate(traitData ?? [])).ToMillisecondPrecision();
    }

    public MutableRecordData Data
    {
        get => _data;
        set => _data = value;
    }

    /// <summary>
    /// Setting through the indexer writes straight into Data and skips Add's trait check and
    /// record-date update.
    /// </summary>
    public IMutableTraitData this[RecordTypeTrait recordTypeTrait]
    {
        get => Data[recordTypeTrait];
        set => Data[recordTypeTrait] = value;
    }

    public override string ToString()
    {
        return $"{Id}:{Name} + {Data.Count} TraitData";
    }

    public bool? Archived
    {
        get => _archived;
        set => _archived = value;
    }

    public BoundingBox? BoundingBox => GetBoundingBox();

    public DateTimeOffset Date
    {
        get => _date;
        set => _date = value;
    }

    public RecordType RecordType
    {
        get => _recordType;
        set => _recordType = value;
    }

    public string RecordTypeId => RecordType.Id;

    public RecordMetaData? MetaData
    {
        get => _metaData;
        set => _metaData = value;
    }

    public string? Name
    {
        get => _name;
        set => _name = value;
    }

    /// <summary>
    /// The Style's color is used when a Style exists and its color is non-null; otherwise the
    /// record type's color is used.
    /// </summary>
    public string? Color => Style?.Color ?? RecordType.Color;

    public int Icon => Style?.Icon ?? RecordType.Icon;

    public StyleMetaData Style
    {
        get => _style;
        set => _style = value;
    }

    public string? SubsectionParentId
    {
        get => _subsectionParentId;
        set => _subsectionParentId = value;
    }

    /// <summary>
    /// Y comes before X in the BoundingBox arguments: an extent of minX 10, minY 20, maxX 30, maxY
    /// 40 gives BoundingBox(20, 10, 40, 30). The result is null when every entry is non-geospatial
    /// or deleted, or when the extent has no minY.
    /// </summary>
    private BoundingBox? GetBoundingBox()
    {
        if (Data.Count == 0 || Data.All(t => t.Key.Trait.DataType != DataType.GeoSpatial || t.Value.Deleted))
            return null;

        var (minX, minY, maxX, maxY) = this.ComputeExtent();
        if (!minY.HasValue)
            return null;

        return new BoundingBox(minY.Value, minX!.Value, maxY!.Value, maxX!.Value);
    }

    /// <summary>
    /// includeDeleted is ignored, and the current Data is converted and returned as an already
    /// completed task.
    /// </summary>
    public Task<IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>?> FetchTraitData(bool includeDeleted = false)
    {
        return Task.FromResult(Data.ToImmutableData());
    }

    public IReadOnlyDictionary<string, ITraitData?> TraitData => Data.ToDictionary(k => k.Key.Id, k => k.Value as ITraitData);

    public static async Task<MutableRecord> Create(Record original)
    {
        IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData = null;
        if (original.Storage != null)
        {
            traitData = await original.FetchTraitData(true);
        }

        return new MutableRecord(original, traitData);
    }

    /// <summary>
    /// With an Original, a changed record type throws once the Original is active. When the
    /// Original is inactive, the change is only logged and execution drops to the new-Record path
    /// below.
    /// </summary>
    public override Record ToImmutableObject()
    {
        if (Original != null)
        {
            if (RecordType != Original.RecordType)
            {
                if (Original.IsActive)
                {
                    throw new InvalidOperationException(
                        "A record's record type cannot be changed once it's been saved");
                }
                else
                {
                    Original.Storage?.Logger.LogWarning($"Changing record type on {Id} from {Original.RecordType} to {RecordType}");
                }
            }
            else
            {
                // CachedTraitData is rebuilt only when Data has changes. Otherwise the Original's
                // cached data is kept, or Data is converted when that cache is null.
                var record = Original with
                {
                    BoundingBox = BoundingBox,
                    Date = Date,
                    MetaData = MetaData,
                    Name = Name,
                    Style = Style,
                    SubsectionParentId = SubsectionParentId,
                    CachedTraitData = Data.HasChanges ? (Data.Count > 0 ? Data.ToImmutableData() : new Dictionary<RecordTypeTrait, TraitDataBase>()) : Original.CachedTraitData ?? Data.ToImmutableData(),
                    Archived = Archived,
                    ReservedName = ReservedName
                };
                record.SetId(Id);

                // Two checks return the existing Original instead of a new copy: equality with the
                // Original, and CompareIfChanged reporting no change.
                if (record == Original)
                {
                    return Original;
                }

                if (!CompareIfChanged(Original, record))
                {
                    return Original;
                }

                // An inactive Original is replaced so later calls compare against the newest copy.
                // An active one stays, and an equal earlier result is reused.
                if (!Original.IsActive)
                {
                    Original = record;
                }
                else
                {
                    if (_lastImmutableState == record)
                    {
                        return _lastImmutableState; 
                    }
                }

                _lastImmutableState = record;
                return record;
            }
        }

        // Without an Original, or after a record type change, a new Record is built and becomes
        // Original. Date is read back from that Record so this editor matches what it produced.
        var immutableRecord = new Record(Name, RecordType!, Data.ToImmutableData(), Date, Id)
        {
            BoundingBox = BoundingBox,
            MetaData = MetaData,
            Style = Style,
            SubsectionParentId = SubsectionParentId,
            Archived = Archived,
            ReservedName = ReservedName
        };

        Original = immutableRecord;
        Date = immutableRecord.Date;

        return immutableRecord;
    }

    /// <summary>
    /// Throws when the value's Trait differs from the RecordTypeTrait's Trait. A date-time value
    /// whose RecordTypeTrait metadata marks it as the record date also sets Date.
    /// </summary>
    public void Add(RecordTypeTrait trait, IMutableTraitData value)
    {
        if (value.Trait != trait.Trait)
        {
            throw new InvalidOperationException("TraitData Trait must match RecordTypeTrait Trait");
        }

        if (value is MutableDateTimeTraitData dt && (trait.MetaData?.DateMetaData?.IsRecordDate ?? false))
        {
            Date = dt.Value;
        }

        Data[trait] = value;
    }

    /// <summary>
    /// Returns the first value, in dictionary order, that is a MutableDateTimeTraitData of DateTime
    /// type whose Trait metadata marks it as the record date.
    /// </summary>
    private static DateTimeOffset GetDefaultDate(Dictionary<RecordTypeTrait, IMutableTraitData> traitData)
    {
        foreach (var trait in traitData.Values)
        {
            if (trait.Trait.DataType == DataType.DateTime && (trait.Trait.MetaData?.DateMetaData?.IsRecordDate ?? false) && trait is MutableDateTimeTraitData mutableDate)
            {
                return mutableDate.Value;
            }
        }

        return DateTimeOffset.Now;
    }
}
