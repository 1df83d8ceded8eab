using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Template;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Represents a row in Mobile Resource
/// </summary>
/// <remarks>
/// Type, Index, and Form are THE foundational part of defining a TemplateData. When Type is Global, Index must be null and Form is optional.
/// When type is anything else, Index cannot be null and Form must be set.
/// </remarks>
public sealed record TemplateData : UintaData
{
    private TemplateDataType _dataType;
    private string? _recordTypeId;
    private long? _index;
    private string? _traitId;

    /// <summary>
    /// The type of data this is.
    /// </summary>
    public TemplateDataType DataType
    {
        get => _dataType;
        init => _dataType = value;
    }

    /// <summary>
    /// RecordType Id this Data belongs to.
    /// </summary>
    public string? RecordTypeId
    {
        // The loaded RecordType's Id wins over the stored id, so after the form is resolved the
        // stored id is only a fallback.
        get => RecordType?.Id ?? _recordTypeId;
        init => _recordTypeId = value;
    }
    /// <summary>
    /// Shares the _form field with FetchForm, so setting this replaces the cached form and changes
    /// what RecordTypeId returns.
    /// </summary>
    internal RecordType? RecordType
    {
        get => _form;
        set => _form = value;
    }

    /// <summary>
    /// The XY Index, if defined.
    /// </summary>
    public long? Index
    {
        get => _index;
        init => _index = value;
    }

    /// <summary>
    /// The Trait This Data is for.
    /// </summary>
    public string? TraitId
    {
        get => Trait?.Id ?? _traitId;
        init => _traitId = value;
    }
    internal Trait? Trait
    { get => _trait; init => _trait = value; }

    /// <summary>
    /// Metadata from the entities value.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? MetaData
    {
        get => _metaData;
        init => _metaData = value;
    }

    /// <summary>
    /// A relation that is not loaded counts as active; only a loaded RecordType or Trait that is
    /// inactive makes this false.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => (_form?.IsActive ?? true) && (_trait?.IsActive ?? true);

    private RecordType? _form;
    private Trait? _trait;
    private IReadOnlyDictionary<string, object?>? _metaData;

    internal TemplateData(TemplateDataEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
        // The entity constructor restores only MetaData here; the other fields are left at their
        // defaults until OnUpdate copies them from an entity.
        MetaData = entity.DeserializeMetaDataDictionary();
    }

    /// <inheritdoc />
    public TemplateData(TemplateDataType type, RecordType? form, Trait? trait, IReadOnlyDictionary<string, object?>? metaData = null, IProjectUser? ownedBy = null, long? index = null, string? id = null) :
        base(UintaDataType.TemplateData, ownedBy, GenerateTemplateDataId(id, form, trait, index))
    {
        MetaData = metaData;

        // Sets the fallback ids before the objects so that they still hold if the cached form or
        // trait is cleared later.
        RecordTypeId = form?.Id;
        TraitId = trait?.Id;

        _form = form;
        _trait = trait;
        Index = index;
        DataType = type;
    }

    /// <summary>
    /// An explicit non-empty id always wins. Otherwise an id is built only when form, trait and
    /// index are all present, for example "abcdefuvwxyz_3" from the first six characters of each id
    /// and index 3. Substring throws if either id is shorter than six characters. Any other case
    /// returns the given id, which may be null or empty.
    /// </summary>
    private static string? GenerateTemplateDataId(string? id, RecordType? form, Trait? trait, long? index)
    {
        if (!string.IsNullOrEmpty(id))
            return id;

        if (form is not null && trait is not null && index is not null)
            return $"{form.Id.Substring(0, 6)}{trait.Id.Substring(0, 6)}_{index}";

        return id;
    }

    /// <inheritdoc/>
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Get the <see cref="RecordType"/> this TemplateData belongs to.
    /// </summary>
    /// <returns></returns>
    public async Task<RecordType?> FetchForm()
    {
        // Returns the cached form, or null when there is no id to look up, without touching
        // storage.
        if (_form is not null || RecordTypeId is null)
            return _form;

        _form ??= await Storage.LookupAsync<RecordType>(RecordTypeId);
        return _form;
    }

    /// <summary>
    /// Used to fetch and cache the Trait value. If this TemplateData does not have a <see cref="TraitId"/>, null is returned.
    /// </summary>
    /// <returns></returns>
    public async Task<Trait?> FetchTrait()
    {
        if (_trait is not null || TraitId is null)
            return _trait;

        _trait ??= await Storage.LookupAsync<Trait>(TraitId);
        return _trait;
    }

    /// <summary>
    /// Compares each field with the incoming entity and copies it when it differs. Returns true if
    /// anything differed, so the caller can tell whether synced data changed this record.
    /// </summary>
    internal override bool OnUpdate(UintaEntity data, ICachedDataStorage storage)
    {
        var entity = (TemplateDataEntity)data;
        var changed = false;

        // TraitId is compared here but only copied in the block below, so a trait change also
        // rewrites DataType and Index.
        if (_dataType != entity.DataType ||
            _index != entity.Index ||
            _traitId != entity.TraitId)
        {
            _dataType = entity.DataType;
            _index = entity.Index;
            changed = true;
        }

        if (_recordTypeId != entity.RecordTypeId)
        {
            changed = true;
            _recordTypeId = entity.RecordTypeId;
            // The form is taken from the cache only. On a miss it becomes null and FetchForm loads
            // it from storage later. When the id becomes null, the cached _form is cleared too.
            _form = _recordTypeId is not null ? storage.TryGetFromCache<RecordType>(_recordTypeId) : null;
        }

        if (_traitId != entity.TraitId)
        {
            changed = true;
            _traitId = entity.TraitId;
            _trait = _traitId is not null ? storage.TryGetFromCache<Trait>(_traitId) : null;
        }

        var newMetaData = entity.DeserializeMetaDataDictionary();
        // object.Equals on two dictionaries compares references, so a freshly deserialized
        // dictionary usually counts as a change.
        if (!Equals(_metaData, newMetaData))
        {
            _metaData = newMetaData;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Creates a new <see cref="TemplateData"/> anchored in the <see cref="TemplateDataType.ProjectHierarchy"/>.
    /// </summary>
    /// <param name="recordType"></param>
    /// <param name="levelIndex"></param>
    /// <returns></returns>
    public static TemplateData CreateProjectHierarchyLevel(RecordType recordType, int levelIndex = 0)
    {
        // Hierarchy levels use a fixed id, for example "l2_<recordTypeId>" for level 2, so the
        // same record type and level always give the same id. They have no trait, so the generated
        // id format is never used.
        return new TemplateData(TemplateDataType.ProjectHierarchy, recordType, null, index: levelIndex, id: $"l{levelIndex}_{recordType.Id}")
        {
            ReservedName = recordType.ReservedName
        };
    }

    /// <summary>
    /// Prints the record in the form of {TemplateData { ...members }}.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("TemplateData");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("DataType = ");
        builder.Append(DataType.ToString());
        builder.Append(", RecordTypeId = ");
        builder.Append(RecordTypeId);
        builder.Append(", Index = ");
        builder.Append(Index.ToString());
        builder.Append(", TraitId = ");
        builder.Append(TraitId);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        return true;
    }
}
