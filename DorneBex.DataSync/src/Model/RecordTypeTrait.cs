/*
 * Represents one trait placed on a record type: a RecordType and a Trait plus a sort order,
 * metadata and an optional related record type id for this placement. Instances come from three
 * paths. A storage entity is checked against the supplied objects. Direct construction derives an
 * id from the trait name when none is given. JSON sets only id strings and leaves the object
 * references null. Id properties prefer the attached object's id and fall back to the stored
 * string. OnUpdate later refreshes the mutable fields from an entity, and the extension class
 * resolves settings from this placement's metadata before the trait's own.
 */
using System.Diagnostics.CodeAnalysis;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.MetaData;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DorneBex.DataSync.Model;

public sealed record RecordTypeTrait : UintaData, IRecordTypeTrait, ISupportExpectation
{
    int? _sortOrder;
    readonly RecordType? _relatedRecordType;
    RecordType? _recordType;
    Trait? _trait;
    RecordTypeTraitMetaData? _metaData;
    /// <summary>
    /// These hold ids that arrive before or without the objects, from JSON or init setters; the id
    /// getters read them only when the matching object reference is null.
    /// </summary>
    string? _relatedRecordTypeId;
    string? _recordTypeId;
    string? _traitId;

    #region Construction
    /// <summary>
    /// Rejects the entity with InvalidOperationException when its RecordTypeId or TraitId differs
    /// from the id of the supplied object, so the references and the stored ids start out
    /// consistent.
    /// </summary>
    internal RecordTypeTrait(RecordTypeTraitEntity entity, RecordType recordType, Trait trait, ICachedDataStorage storage)
        : base(entity, storage)
    {
        if (entity.RecordTypeId != recordType.Id) throw new InvalidOperationException("RecordType must match RecordType.RecordTypeId");
        if (entity.TraitId != trait.Id) throw new InvalidOperationException("Trait must match RecordTypeTrait.TraitId");
        InternalRecordType = recordType;
        InternalTrait = trait;
    }

    /// <summary>
    /// A non-empty id argument is used as given; otherwise GenerateRecordTypeTraitId builds the id
    /// from the trait's name.
    /// </summary>
    public RecordTypeTrait(RecordType recordType, Trait trait, IProjectUser? ownedBy = null, string? id = null) : base(UintaDataType.RecordTypeTrait, ownedBy, id: GenerateRecordTypeTraitId(id, trait))
    {
        InternalRecordType = recordType;
        InternalTrait = trait;
    }
    
    /// <summary>
    /// Json.NET path: only the id strings are known here, so RecordType and Trait stay null until
    /// references are attached, and RecordTypeId and TraitId are served from the stored strings.
    /// </summary>
    [JsonConstructor]
    RecordTypeTrait(string recordTypeId, string traitId, string id) :
        base(UintaDataType.RecordTypeTrait, id: id)
    {
        this._recordTypeId = recordTypeId;
        this._traitId = traitId;
        InternalRecordType = null;
        InternalTrait = null;
    }

    /// <summary>
    /// Just for debugging, so much easier to read
    /// </summary>
    public override string ToString()
        => Id + ":" + (MetaData?.NameOverride ?? Trait?.Name ?? TraitId);

    /// <summary>
    /// Returns the base hash only, so the fields declared in this record, such as sort order and
    /// metadata, do not change the hash code.
    /// </summary>
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// Writes the base members first, then this type's properties in a fixed order; the separating
    /// comma is added only when the base wrote something.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        //
        // additional props we want, in this order
        //
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("RecordType = ");
        builder.Append(this.RecordType);
        builder.Append(", RecordTypeId = ");
        builder.Append(this.RecordTypeId);
        builder.Append(", SortOrder = ");
        builder.Append(this.SortOrder);
        builder.Append(", IsLabel = ");
        builder.Append(this.IsLabel);
        builder.Append(", MetaData = ");
        builder.Append(this.MetaData);
        builder.Append(", RelatedRecordTypeId = ");
        builder.Append(this.RelatedRecordTypeId);
        builder.Append(", Required = ");
        builder.Append(this.Required);
        builder.Append(", Hidden = ");
        builder.Append(this.Hidden);
        builder.Append(", Trait = ");
        builder.Append(this.Trait);
        builder.Append(", TraitId = ");
        builder.Append(this.TraitId);
        return true;
    }
    #endregion

    #region Properties
    [JsonIgnore]
    public RecordType RecordType => InternalRecordType;
    /// <summary>
    /// Takes the attached RecordType's id first and the stored string second.
    /// </summary>
    public string RecordTypeId { get => InternalRecordType?.Id ?? _recordTypeId ?? RecordType.Id; internal init => _recordTypeId = value; }

    [JsonProperty(PropertyName = "sortOrder")]
    public int? SortOrder { get => _sortOrder; init => _sortOrder = value; }
    /// <summary>
    /// IsLabel, Required and Hidden read flags from MetaData and are false when MetaData or the
    /// flag is null.
    /// </summary>
    public bool IsLabel => MetaData?.Label ?? false;

    public RecordTypeTraitMetaData? MetaData { get => _metaData; init => _metaData = value; }
    /// <summary>
    /// Prefers the id of the attached related RecordType over the stored string.
    /// </summary>
    public string? RelatedRecordTypeId { get => RelatedRecordType?.Id ?? _relatedRecordTypeId; init => _relatedRecordTypeId = value; }
    [JsonIgnore] internal RecordType? RelatedRecordType { get => _relatedRecordType; init => _relatedRecordType = value; }
    [JsonIgnore] public bool Required => MetaData?.Required ?? false;
    [JsonIgnore] public bool Hidden => MetaData?.Hidden ?? false;
    /// <inheritdoc/>
    [JsonIgnore] public ValueExpectation? Expectation { get; init; }

    [JsonIgnore] public Trait Trait => InternalTrait;
    
    public string TraitId { 
        get => InternalTrait?.Id ?? _traitId ?? Trait.Id;
        internal init => _traitId = value;
    }

    /// <summary>
    /// True only when both the record type and the trait are active; it reads the internal
    /// references directly, so both must be attached.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => InternalRecordType.IsActive && InternalTrait.IsActive;
    #endregion

    #region Managed Accessors
    /// <summary>
    /// The null-forgiving getters return null when nothing is attached, as after JSON construction;
    /// the setters let with-expressions swap the references.
    /// </summary>
    [JsonIgnore] internal RecordType InternalRecordType { get => _recordType!; set => _recordType = value; }
    [JsonIgnore] internal Trait InternalTrait { get => _trait!; set => _trait = value; }
    #endregion

    #region Public Methods
    /// <summary>
    /// The copy gets an id generated from the trait's name, then the with-expression attaches the
    /// target record type and overwrites the stored record type id so both point to the same type.
    /// </summary>
    public static RecordTypeTrait CopyTo(RecordTypeTrait recordTypeTrait, RecordType recordType)
    {
        return recordTypeTrait.Copy(GenerateRecordTypeTraitId(null, recordTypeTrait.Trait))
            with { InternalRecordType = recordType, _recordTypeId = recordType.Id};
    }

    public RecordTypeTrait CopyToForm(RecordType recordType)
        => CopyTo(this, recordType);

    /// <summary>
    /// A DataType or ValueType change is refused with InvalidOperationException only while the
    /// placement is active; otherwise any trait is accepted. The result is a new record and this
    /// one is left as it was.
    /// </summary>
    public RecordTypeTrait UpdateTrait(Trait updateTo)
    {
        if (Trait.DataType != updateTo.DataType || Trait.ValueType != updateTo.ValueType)
        {
            if (IsActive) throw new InvalidOperationException("Cannot change the trait data type on an existing form trait");
        }
        return this with { InternalTrait = updateTo };
    }

    /// <summary>
    /// An explicit non-empty id always wins; otherwise the trait's name is normalized, with both
    /// NormalizeId flags set.
    /// </summary>
    internal static string GenerateRecordTypeTraitId(string? id, Trait trait)
    {
        if (!string.IsNullOrEmpty(id)) return id!;
        var baseString = trait.Name;
        return JsonSerializeHelper.NormalizeId(baseString, true, true);
    }
    #endregion

    #region Internals
    /// <summary>
    /// Ids cannot change once the references exist; a mismatch throws InvalidOperationException.
    /// Returns false and changes nothing when metadata, sort order and related id all match, and
    /// true after copying all three. The metadata check uses record equality, so an equal but
    /// separate instance counts as unchanged.
    /// </summary>
    internal override bool OnUpdate(UintaEntity data, ICachedDataStorage storage)
    {
        var typedData = (RecordTypeTraitEntity)data;
        if (RecordType is not null && RecordTypeId != typedData.RecordTypeId)
            throw new InvalidOperationException("RecordTypeId cannot be changed on RecordTypeTrait after initialization");
        if (Trait is not null && TraitId != typedData.TraitId)
            throw new InvalidOperationException("TraitId cannot be changed on RecordTypeTrait after initialization");

        var newMetaData = typedData.DeserializeMetaData();
        if (newMetaData == _metaData && _sortOrder == typedData.SortOrder && _relatedRecordTypeId == typedData.RelatedRecordTypeId)
            return false;
        _sortOrder = typedData.SortOrder;
        _metaData = newMetaData;
        _relatedRecordTypeId = typedData.RelatedRecordTypeId;
        return true;
    }

    public MutableRecordTypeTrait ToEditableObject()
        => new(this);
    #endregion

    /// <summary>
    /// Copies ids from the inserted instance: the record type and trait ids only when a string was
    /// already stored, the related id in every case, then the base id through SetId.
    /// </summary>
    internal void SetIds([DisallowNull] RecordTypeTrait inserted)
    {
        if (_recordTypeId is not null) this._recordTypeId = inserted.RecordTypeId;
        if (_traitId is not null) this._traitId = inserted.TraitId;
        this._relatedRecordTypeId = inserted.RelatedRecordTypeId;
        base.SetId(inserted.Id);
    }
}

/// <summary>
/// Helpers that resolve a placement's effective settings, mostly taking this placement's metadata
/// before falling back to the trait's.
/// </summary>
public static class RecordTypeTraitExtensions
{
    /// <summary>
    /// Returns null for a null placement, the NameOverride when it is non-empty, and the trait's
    /// name otherwise.
    /// </summary>
    public static string GetTraitName(this RecordTypeTrait recordTypeTrait)
    {
        if (recordTypeTrait is null) return null!;
        if (!string.IsNullOrEmpty(recordTypeTrait.MetaData?.NameOverride)) return recordTypeTrait.MetaData.NameOverride!;
        return recordTypeTrait.Trait.Name;
    }

    /// <summary>
    /// True when the date metadata marks it as the record date, or when it defaults to today,
    /// allows future dates and does not prevent past dates; a null PreventPastDate counts as not
    /// set. Without date metadata the result is false.
    /// </summary>
    public static bool IsManualRecordDate(this RecordTypeTrait trait)
    {
        var dateMeta = trait.GetDateMetaData();
        if (dateMeta is { IsRecordDate: true })
            return true;
        return dateMeta is { AllowFutureDate: true, PreventPastDate: not true, DefaultDateType: DateTraitDefaultType.Today };
    }

    public static bool IsFormCondition(this RecordTypeTrait recordTypeTrait)
        => recordTypeTrait.MetaData?.ConditionalLogic is not null ||
           recordTypeTrait.Trait.IsFormCondition();

    /// <summary>
    /// Placement metadata wins; the trait's relationship metadata is used only when the placement
    /// has none.
    /// </summary>
    public static RelationshipMetaData? GetRelationshipMetaData(this RecordTypeTrait recordTypeTrait)
        => recordTypeTrait.MetaData?.RelationshipMetaData ?? recordTypeTrait.Trait.MetaData?.RelationshipMetaData;

    /// <summary>
    /// Same precedence for default values, with an overload for the mutable form.
    /// </summary>
    public static DefaultValueMetaData? GetDefaultValueMetaData(this RecordTypeTrait recordTypeTrait) =>
        recordTypeTrait.MetaData?.DefaultValue ?? recordTypeTrait.Trait.MetaData?.DefaultValue;
    public static DefaultValueMetaData? GetDefaultValueMetaData(this MutableRecordTypeTrait recordTypeTrait) =>
        recordTypeTrait.MetaData?.DefaultValue ?? recordTypeTrait.Trait.MetaData?.DefaultValue;

    
    public static DateTraitMetaData? GetDateMetaData(this RecordTypeTrait recordTypeTrait) =>
        recordTypeTrait.MetaData?.DateMetaData ?? recordTypeTrait.Trait.MetaData?.DateMetaData;
    public static DateTraitMetaData? GetDateMetaData(this MutableRecordTypeTrait recordTypeTrait) =>
        recordTypeTrait.MetaData?.DateMetaData ?? recordTypeTrait.Trait.MetaData?.DateMetaData;
    
    public static string? GetRelationshipRecordTypeId(this RecordTypeTrait recordTypeTrait)
        => recordTypeTrait.RelatedRecordTypeId ?? recordTypeTrait.Trait.RelatedRecordTypeId;

    /// <summary>
    /// An empty DescriptionOverride falls through to the trait's description, unlike the export
    /// name below, where only null falls through.
    /// </summary>
    public static string? GetDescription(this RecordTypeTrait recordTypeTrait)
    {
        if (!string.IsNullOrEmpty(recordTypeTrait.MetaData?.DescriptionOverride))
            return recordTypeTrait.MetaData.DescriptionOverride;
        return recordTypeTrait.Trait.Description;
    }

    /// <summary>
    /// Because ?? is used, an empty ExportNameOverride is returned as is; a null Trait gives null
    /// instead of throwing.
    /// </summary>
    public static string? GetExportName(this RecordTypeTrait recordTypeTrait) =>
        recordTypeTrait.MetaData?.ExportNameOverride ?? recordTypeTrait.Trait?.MetaData?.ExportName;
    public static string? GetExportName(this MutableRecordTypeTrait recordTypeTrait) =>
        recordTypeTrait.MetaData?.ExportNameOverride ?? recordTypeTrait.Trait?.MetaData?.ExportName;


    /// <summary>
    /// Create a record type trait from the trait
    /// </summary>
    public static RecordTypeTrait ToRecordTypeTrait(this Trait trait, RecordType recordType, int? sortOrder = default,
        bool isSummaryItem = false, bool isRequired = false, string? relatedRecordTypeId = null,
        RecordTypeTraitMetaData? meta = null)
    {
        // Both objects must already carry ids, else ArgumentNullException.
        if (trait?.Id is null) throw new ArgumentNullException(nameof(trait), "Trait ID must be set");
        if (recordType?.Id is null) throw new ArgumentNullException(nameof(recordType));
        // Label and Required always come from the flags, overriding what the given metadata held;
        // the caller's metadata record is not altered because with makes a copy.
        var rtt = new RecordTypeTrait(recordType, trait)
        {
            SortOrder = sortOrder,
            MetaData = (meta is null ? new RecordTypeTraitMetaData() : meta with { }) with
                { Label = isSummaryItem, Required = isRequired },
            RelatedRecordTypeId = relatedRecordTypeId
        };
        return rtt;
    }
}
