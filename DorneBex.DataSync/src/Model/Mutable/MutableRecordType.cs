/*
 * Holds an editable copy of a RecordType, built either from a name and style or by copying an
 * existing RecordType's fields. ToImmutableObject produces a RecordType, returning Original when
 * the edited copy equals it. The fetch methods delegate to Original and give null or an empty
 * collection when there is none. ToString and PrintMembers write the fields in the same "Type {
 * Member = value }" layout that records use.
 */
using System.Text;
using DorneBex.DataSync.Model.MetaData;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableRecordType : MutableUintaData<RecordType>, IRecordType
{
    private string _name;
    private string? _description;
    private string? _groupParentId;
    private RecordTypeMetaData? _metaData;
    /// <summary>
    /// Color and Icon read this without a null check, so a Style must be set before either is read.
    /// </summary>
    private StyleMetaData _style;
    private string? _subsectionParentId;

    protected override Type EqualityContract => typeof(MutableRecordType);

    /// <summary>
    /// Builds the StyleMetaData from the icon and color and passes it to the name-and-style
    /// constructor.
    /// </summary>
    public MutableRecordType(string name, int icon, string color) : this(name, new StyleMetaData(icon, color))
    {
    }

    public MutableRecordType(RecordType recordType) : base(recordType)
    {
        Name = recordType.Name;
        Style = recordType.Style;
        Description = recordType.Description;
        GroupParentId = recordType.GroupParentId;
        Description = recordType.Description;
        MetaData = recordType.MetaData;
        ReservedName = recordType.ReservedName;
        SubsectionParentId = recordType.SubsectionParentId;
    }

    public MutableRecordType(string name, StyleMetaData style)
    {
        Name = name;
        Style = style;
    }

    public string Name
    {
        get => _name;
        set => _name = value;
    }

    public string? Description
    {
        get => _description;
        set => _description = value;
    }

    public string? GroupParentId
    {
        get => _groupParentId;
        set => _groupParentId = value;
    }

    public RecordTypeMetaData? MetaData
    {
        get => _metaData;
        set => _metaData = value;
    }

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

    public string Color => Style.Color;

    public int Icon => Style.Icon;

    /// <summary>
    /// The parents and record type traits stored for the record type being edited; a new record
    /// type has none yet.
    /// </summary>
    public Task<RecordType?> FetchGroupParent() => Original?.FetchGroupParent() ?? Task.FromResult<RecordType?>(null);

    /// <summary>
    /// Same pattern as FetchGroupParent: delegates to Original, or completes with null when there
    /// is none.
    /// </summary>
    public Task<RecordType?> FetchSubsectionParent() => Original?.FetchSubsectionParent() ?? Task.FromResult<RecordType?>(null);

    public Task<IReadOnlyCollection<RecordTypeTrait>> FetchRecordTypeTraits()
        => Original?.FetchRecordTypeTraits() ?? Task.FromResult<IReadOnlyCollection<RecordTypeTrait>>([]);

    /// <summary>
    /// With an Original, a with-copy that receives this Id is compared against it. An inactive
    /// Original is replaced, while an active one stays and a fresh copy is returned on each call.
    /// Without an Original, a new RecordType is built and Original is not set, so every call builds
    /// another instance.
    /// </summary>
    public override RecordType ToImmutableObject()
    {
        if (Original != null)
        {
            var recordType = Original with
            {
                Name = Name,
                Style = Style,
                GroupParentId = GroupParentId,
                Description = Description,
                MetaData = MetaData,
                SubsectionParentId = SubsectionParentId,
                ReservedName = ReservedName
            };
            recordType.SetId(Id);

            if (recordType == Original)
            {
                return Original;
            }

            if (!Original.IsActive)
            {
                Original = recordType;
            }

            return recordType;
        }

        return new RecordType(Name, Style, null, null, null, Id)
        {
            SubsectionParentId = SubsectionParentId,
            GroupParentId = GroupParentId,
            Description = Description,
            MetaData = MetaData,
            ReservedName = ReservedName
        };
    }

    /// <summary>
    /// PrintMembers always returns true, so the output always has a space before the closing brace.
    /// </summary>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("MutableRecordType");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Base members come first, followed by ", " only when the base wrote something. A null value
    /// appends nothing after its label.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", Description = ");
        builder.Append(Description);
        builder.Append(", GroupParentId = ");
        builder.Append(GroupParentId);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", Style = ");
        builder.Append(Style);
        builder.Append(", SubsectionParentId = ");
        builder.Append(SubsectionParentId);

        return true;
    }
}
