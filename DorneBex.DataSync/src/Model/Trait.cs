using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Represents a Record Type data point.
/// </summary>
public sealed record Trait : UintaData, ITrait, ISupportExpectation
{
    private DataType _dataType;
    private string? _description;
    private TraitMetaData? _metaData;
    private string? _name;
    private RecordType? _relatedForm;
    private string? _relatedRecordTypeId;
    private int? _valueType;

    /// <summary>
    /// Only the name is restored here; the other fields wait for OnUpdate to copy them from a
    /// synced entity.
    /// </summary>
    internal Trait(TraitEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
        _name = entity.Name;
    }

    /// <summary>
    /// Creates a new Trait with the given information.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="dataType"></param>
    /// <param name="ownedBy"></param>
    /// <param name="relatedForm">Will add a link from this record type to the given form. Typically the only time you shouldn't provide a value for this is when the data type is something other than <see cref="DataType.Link"/>. </param>
    /// <param name="id"></param>
    [JsonConstructor]
    public Trait(string name, DataType dataType, IProjectUser? ownedBy = null, RecordType? relatedForm = null, string? id = null) : base(UintaDataType.Trait, ownedBy, id)
    {
        _name = name;
        // The id is kept apart from the object so that RelatedRecordTypeId still answers when the
        // form is not loaded.
        RelatedRecordTypeId = relatedForm?.Id;
        _relatedForm = relatedForm;
        DataType = dataType;
    }

    /// <summary>
    /// Tells you the id, data type, value type and name of the object in this format {Id}:{DataType}:{ValueType} - {Name}
    /// </summary>
    /// <returns></returns>
    public override string ToString() => $"{Id}:{DataType}:{ValueType} - {Name}";

    /// <inheritdoc/>
    public override int GetHashCode() => base.GetHashCode();

    #region Properties

    /// <summary>
    /// This is the name of the trait.
    /// </summary>
    public string? Name
    {
        get => _name;
        init => _name = value;
    }

    /// <summary>
    /// The Data type for this record type.
    /// </summary>
    public DataType DataType
    {
        get => _dataType;
        init => _dataType = value;
    }

    /// <summary>
    /// Used to describe what this trait is for.
    /// </summary>
    public string? Description
    {
        get => _description;
        init => _description = value;
    }

    /// <summary>
    /// Contains the <see cref="Trait"/>'s MetaData.
    /// </summary>
    public TraitMetaData? MetaData
    {
        get => _metaData;
        init => _metaData = value;
    }

    ///<inheritdoc/>
    public string? RelatedRecordTypeId
    {
        // Prefers the loaded form's Id over the stored id.
        get => _relatedForm?.Id ?? _relatedRecordTypeId;
        init => _relatedRecordTypeId = value;
    }

    /// <summary>
    /// The Trait's linked item.
    /// </summary>
    public int? ValueType
    {
        get => _valueType;
        init => _valueType = value;
    }

    /// <summary>
    /// Fetch this <see cref="Trait"/>'s related <see cref="RecordType"/>. If this Trait doesn't store this information, null is returned.
    /// </summary>
    /// <returns></returns>
    public async Task<RecordType?> FetchRelatedForm()
    {
        // A null id means there is nothing to look up, so storage is not queried.
        if (_relatedForm is not null || RelatedRecordTypeId is null)
            return _relatedForm;

        _relatedForm ??= await Storage.LookupAsync<RecordType>(RelatedRecordTypeId);
        return _relatedForm;
    }

    /// <summary>
    /// Gets the form that this <see cref="Trait"/> is related to.
    /// </summary>
    [JsonIgnore]
    public RecordType? RelatedRecordType
    {
        get => _relatedForm;
        // Sets the object and the id together so that the two cannot disagree.
        init
        {
            _relatedForm = value;
            RelatedRecordTypeId = value?.Id;
        }
    }

    /// <inheritdoc/>
    [JsonIgnore]
    public ValueExpectation? Expectation { get; init; }

    #endregion
    /// <summary>
    /// An unloaded related form is treated as active.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => _relatedForm?.IsActive ?? true;

    internal override bool OnUpdate(UintaEntity entity, ICachedDataStorage storage)
    {
        var traitEntity = (TraitEntity)entity;
        var changed = false;

        // Handles the id first so that the cached form can be refreshed. On a cache miss
        // _relatedForm becomes null and FetchRelatedForm loads it on demand. A null id clears the
        // previous _relatedForm.
        if (_relatedRecordTypeId != traitEntity.RelatedRecordTypeId)
        {
            changed = true;
            _relatedRecordTypeId = traitEntity.RelatedRecordTypeId;
            _relatedForm = _relatedRecordTypeId is null ? null : storage.TryGetFromCache<RecordType>(_relatedRecordTypeId);
        }

        // The check on _relatedRecordTypeId below always matches, because it was just updated
        // above. _metaData is compared with != on the TraitMetaData values, so whether a change is
        // detected depends on how that type defines equality.
        var newMetaData = traitEntity.DeserializeMetaData();
        if (_name != traitEntity.Name ||
            _valueType != traitEntity.ValueType ||
            _dataType != traitEntity.Type ||
            _description != traitEntity.Description ||
            _relatedRecordTypeId != traitEntity.RelatedRecordTypeId ||
            _metaData != newMetaData)
        {
            _name = traitEntity.Name;
            _valueType = traitEntity.ValueType;
            _dataType = traitEntity.Type;
            _description = traitEntity.Description;
            _relatedRecordTypeId = traitEntity.RelatedRecordTypeId;
            _metaData = newMetaData;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Returns a new <see cref="MutableTrait"/> with all the same values.
    /// </summary>
    /// <returns></returns>
    public MutableTrait ToEditableObject() => new(this);

    #region Printing
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", DataType = ");
        builder.Append(DataType.ToString());
        builder.Append(", Description = ");
        builder.Append(Description);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", RelatedRecordTypeId = ");
        builder.Append(RelatedRecordTypeId);
        builder.Append(", ValueType = ");
        builder.Append(ValueType.ToString());
        builder.Append(", RelatedRecordType = ");
        builder.Append(RelatedRecordType);
        return true;
    }
    #endregion
}
