using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Template;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model;

/// <summary>
/// The members IRecordType.cs does not declare (name, parents, metadata and style stand there).
/// </summary>
public partial interface IRecordType : IUintaData
{
    public string Color { get; } // Hex color value: "#RRGGBB"
    public int Icon { get; }

	/// <summary>
    /// Fetch the group parent of this RecordType, returning null if the result does not exist.
    /// </summary>
    public Task<RecordType?> FetchGroupParent();

    /// <summary>
    /// Fetch the subsection parent of this RecordType, returning null if the result does not exist.
    /// </summary>
	public Task<RecordType?> FetchSubsectionParent();

    /// <summary>
    /// Fetch the record type traits of this RecordType, returning an empty list if the trait instances do not exist.
    /// </summary>
	public Task<IReadOnlyCollection<RecordTypeTrait>> FetchRecordTypeTraits();
}

/// <summary>
/// RecordTypes are objects that represent a particular type of record in the DataSync system. Used to create a new
/// record and set the traits that are part of it.
///
/// Current fields:
/// - Name is the name of the RecordType and required.
/// - Description is not currently used
/// - GroupParentId can be null, and points to another RecordType (usually one with Group trait) that instances of the
///   GroupChild trait may use to link groups together.
/// - Color is a hex value for display purposes.
/// - Icon is a number for display purposes, referring to an entry in the icon set.
/// - SubsectionParentId is related to the record filtering in the UI based upon the user's view permissions -- it is
///   not the same as the GroupParentId/GroupParent.
/// - IsTask is a boolean that indicates if a task can be attached to a record of this type. This field is not required but may be used by the UI.
/// - Style is a combined value (int + hex string) that is used for display purposes and replaces separate Icon and Color fields in the future.
///
/// For RecordTypes, these two people (when present) are related:
/// - OwnedBy is the person who created the RecordType.
/// - UpdatedBy is the person who last updated the RecordType.
/// </summary>
[JsonObject(MemberSerialization.OptOut)]
public record RecordType : UintaData, IRecordType, IUintaObject<MutableRecordType>, IEquatable<RecordType>
{
    /// <summary>
    /// The parent ids and the loaded parents are kept separately. An id can be known before its
    /// parent object is loaded.
    /// </summary>
    private string _description;
    private string _groupParentId;
    private RecordTypeMetaData _metaData;
    private string _name;
    private StyleMetaData _style;
	private string _subsectionParentId;

    private RecordType _groupParent;
    private RecordType _subsectionParent;

    internal RecordType(RecordTypeEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
        _name = entity.Name;
        _style = entity.Style;
    }

    /// <summary>
    /// The parent ids are taken from the parent objects given here, so they always match those
    /// objects.
    /// </summary>
    [JsonConstructor]
    public RecordType(string name,
        StyleMetaData style,
        IProjectUser? ownedBy = null,
        RecordType? groupParent = null,
        RecordType? subsectionParent = null,
        string? id = null)
        : base(UintaDataType.RecordType, ownedBy, id)
    {
        _name = name;
        _style = style;
        _groupParent = groupParent;
        _subsectionParent = subsectionParent;
        _groupParentId = groupParent?.Id;
        _subsectionParentId = subsectionParent?.Id;
    }

    /// <summary>
    /// Legacy constructor for the RecordType. Colors are now considered a combination of color and an icon.
    /// </summary>
    /// <param name="name">The name of this RecordType.</param>
    /// <param name="icon">An integer value that refers to the index of the icon in the icon set.</param>
    /// <param name="color">A hex string for the color of the icon, in the format "#RRGGBB".</param>
    /// <param name="id">The GUID string to use for the ID for this item. If null or not specified, then a GUID will be automatically generated for use.</param>
    public RecordType(string name, int icon, string color, string? id = null)
        : this(name, new StyleMetaData(icon, color), id: id)
    { }

    public override string ToString() => $"{EntityType} {Id}:{Name}";
    public override int GetHashCode() => base.GetHashCode();

    public string Name { get => _name; init => _name = value; }
    public string Description { get => _description; init => _description = value; }

    /// <summary>
    /// A loaded parent's Id takes precedence over the stored id.
    /// </summary>
    public string? GroupParentId { get => _groupParent?.Id ?? _groupParentId;
        init
        {
            // The loaded parent is dropped only when the id actually changes. Setting the same id
            // keeps the object already fetched.
            if (value != _groupParentId)
            {
                _groupParentId = value;
                _groupParent = null;
            }
        }
    }

    [JsonIgnore]
    public RecordType? GroupParent
    {
        // The getter is internal so that only this assembly sees the cached object. The public
        // route is FetchGroupParent.
        internal get => _groupParent;
        init
        {
            _groupParent = value;
            // The id is kept in step with the object, including null when the parent is cleared.
            _groupParentId = value?.Id;
        }
    }

    // This property has internal getter and we don't want it sent to API
    [JsonIgnore]
    public RecordType? SubSectionParent
    {
        internal get => _subsectionParent;
        init
        {
            _subsectionParent = value;
            _subsectionParentId = value?.Id;
        }
    }

    public RecordTypeMetaData? MetaData { get => _metaData; init => _metaData = value; }
    public StyleMetaData Style { get => _style; init => _style = value; }

    [JsonIgnore]
    public string Color => Style.Color;

    [JsonIgnore]
    public int Icon => Style.Icon;

    [JsonIgnore]
    public bool IsSubsection => SubsectionParentId != null;
    public string? SubsectionParentId { get => _subsectionParent?.Id ?? _subsectionParentId;
        init
        {
            if (_subsectionParentId != value)
            {
                _subsectionParentId = value;
                _subsectionParent = null;
            }
        }
    }

    /// <summary>
    /// Indicates if a task can be attached to a record of this type. This field is not required but may be used by the UI.
    /// </summary>
    [JsonIgnore]
    public bool IsTask => MetaData?.IsTask ?? false;

    public async Task<RecordType?> FetchGroupParent()
    {
        // A cached parent is returned without touching storage.
        if (_groupParent != null)
        {
            return _groupParent;
        }
        
        // With no id, storage is never queried and null is returned.
        if (GroupParentId == null)
        {
            return null;
        }

        // A found parent is cached for later calls. A null result is not cached, so the next call
        // looks it up again.
        return _groupParent ??= await Storage.LookupAsync<RecordType>(GroupParentId);
    }

    public async Task<RecordType?> FetchSubsectionParent()
    {
        if (_subsectionParent != null)
        {
            return _subsectionParent;
        }
        
        if (SubsectionParentId == null)
        {
            return null;
        }

        // Same caching rule as FetchGroupParent: a null lookup is retried on each call.
        return _subsectionParent ??= await Storage.LookupAsync<RecordType>(SubsectionParentId);
    }

    public async Task<IReadOnlyCollection<RecordTypeTrait>> FetchRecordTypeTraits()
    {
        return await Storage.GetRecordTypeTraits(this);
    }

    /// <summary>
    /// Parents that are not loaded count as active. Only parent objects already in memory are
    /// checked.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => (_subsectionParent?.IsActive ?? true) && (_groupParent?.IsActive ?? true);

    internal override bool OnUpdate(UintaEntity entity, ICachedDataStorage storage)
    {
        // The cast throws InvalidCastException if the entity is not a RecordTypeEntity.
        var rtEntity = (RecordTypeEntity)entity;
        // Metadata is deserialized before the comparison so that it can take part in the change
        // check.
        var metaData = rtEntity.DeserializeMetaData();

        // Returns true only when some stored field differs, so unchanged entities report no
        // update.
        if (_name != rtEntity.Name || _style != rtEntity.Style || _groupParentId != rtEntity.GroupParentId
            || _subsectionParentId != rtEntity.SubsectionParentId || _metaData != metaData ||
            _description != rtEntity.Description)
        {
            _name = rtEntity.Name;
            _style = rtEntity.Style;
            _groupParentId = rtEntity.GroupParentId;
            // Parents are taken from the cache only, with no storage call. A parent not in the
            // cache stays null until FetchGroupParent loads it by id.
            _groupParent = rtEntity.GroupParentId != null ? storage.TryGetFromCache<RecordType>(rtEntity.GroupParentId) : null;
            _subsectionParentId = rtEntity.SubsectionParentId;
            _subsectionParent = rtEntity.SubsectionParentId != null
                ? storage.TryGetFromCache<RecordType>(rtEntity.SubsectionParentId)
                : null;
            _metaData = metaData;
            _description = rtEntity.Description;

            return true;
        }

        return false;
    }

    public MutableRecordType ToEditableObject() => new MutableRecordType(this);

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        // Uses the public getters, so the printed ids reflect a loaded parent's Id when one is
        // loaded.
        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", Description = ");
        builder.Append(Description);
        builder.Append(", GroupParentId = ");
        builder.Append(GroupParentId);
        builder.Append(", GroupParent = ");
        builder.Append(GroupParent);
        builder.Append(", SubSectionParent = ");
        builder.Append(SubSectionParent);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", Style = ");
        builder.Append(Style);
        builder.Append(", Color = ");
        builder.Append(Color);
        builder.Append(", Icon = ");
        builder.Append(Icon);
        builder.Append(", IsSubsection = ");
        builder.Append(IsSubsection);
        builder.Append(", SubsectionParentId = ");
        builder.Append(SubsectionParentId);
        builder.Append(", IsTask = ");
        builder.Append(IsTask);
        return true;
    }

    // Deliberately verbose to match base equals
    public virtual bool Equals(RecordType? other)
    {
        // Compares the raw fields, including the cached parent objects. Two instances with the
        // same ids can differ if only one of them has loaded its parents.
        return ReferenceEquals(this, other) || (base.Equals(other)
            && EqualityComparer<string>.Default.Equals(_description, other._description)
            && EqualityComparer<string>.Default.Equals(_groupParentId, other._groupParentId)
            && EqualityComparer<RecordTypeMetaData>.Default.Equals(_metaData, other._metaData)
            && EqualityComparer<string>.Default.Equals(_name, other._name)
            && EqualityComparer<StyleMetaData>.Default.Equals(_style, other._style)
            && EqualityComparer<string>.Default.Equals(_subsectionParentId, other._subsectionParentId)
            && EqualityComparer<RecordType>.Default.Equals(_groupParent, other._groupParent)
            && EqualityComparer<RecordType>.Default.Equals(_subsectionParent, other._subsectionParent));
    }

    protected RecordType(RecordType original) : base(original)
    {
        // This is a shallow copy. The clone shares the parent objects and the metadata instance
        // with the original.
        _description = original._description;
        _groupParentId = original._groupParentId;
        _metaData = original._metaData;
        _name = original._name;
        _style = original._style;
        _subsectionParentId = original._subsectionParentId;
        _groupParent = original._groupParent;
        _subsectionParent = original._subsectionParent;
    }
}
