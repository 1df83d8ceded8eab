using JetBrains.Annotations;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

/// <summary>
/// A mutable <see cref="RecordTypeTrait"/> that lets you modifier it and then "rebuilds" / immutates it again.
/// </summary>
[PublicAPI]
[SuppressMessage("Design", "CA1010:Generic interface should also be implemented", Justification = "<Pending>")]
public record MutableRecordTypeTrait : MutableUintaData<RecordTypeTrait>, IRecordTypeTrait, IUintaData, IEquatable<MutableRecordTypeTrait>
{
    /// <inheritdoc />
    protected override Type EqualityContract => typeof(MutableRecordTypeTrait);

    #region Constructors
    /// <summary>
    /// Creates a new mutable record type trait from an existing (immutable) record type trait.
    /// </summary>
    /// <param name="recordTypeTrait"></param>
    public MutableRecordTypeTrait(RecordTypeTrait recordTypeTrait)
        : base(recordTypeTrait)
    {
        // Copies every field from the original, so an untouched copy rebuilds into a record equal
        // to the original and ToImmutableObject hands back the original instance.
        RecordType = recordTypeTrait.RecordType;
        SortOrder = recordTypeTrait.SortOrder;
        MetaData = recordTypeTrait.MetaData;
        RelatedRecordTypeId = recordTypeTrait.RelatedRecordTypeId;
        Trait = recordTypeTrait.Trait;
    }
    /// <summary>
    /// Creates an new trait data from a trait and a value (value type is determined automatically).
    /// </summary>
    /// <param name="recordType"></param>
    /// <param name="trait"></param>
    public MutableRecordTypeTrait(RecordType recordType, Trait trait)
        : base()
    {
        RecordType = recordType;
        Trait = trait;
        // We match the ID generated and set in the base constructor
        Id = RecordTypeTrait.GenerateRecordTypeTraitId(null, trait) ?? Id;
    }
    #endregion
    #region RecordType
    private RecordType m_recordType;
    /// <summary>
    /// The record type trait inherited. original . record type.
    /// </summary>
    public RecordType RecordType
    {
        get => m_recordType;
        set => m_recordType = value;
    }
    /// <summary>
    /// Read-only. original . record type id.
    /// </summary>
    public string RecordTypeId => RecordType.Id;
    #endregion
    #region SortOrder
    private int? m_sortOrder;
    /// <inheritdoc />
    public int? SortOrder
    {
        get => m_sortOrder;
        set => m_sortOrder = value;
    }
    #endregion
    #region MetaData
    /// <summary>
    /// True if a trait is a label for a record type
    /// </summary>
    public bool IsLabel
    {
        // Missing metadata reads as false, so a trait with no metadata is never a label.
        get => MetaData?.Label ?? false;
        set
        {
            // Metadata is an immutable record: a new copy is made with only Label changed, and the
            // other flags are kept. Setting false on null metadata still creates a metadata
            // object.
            var currentMetaData = MetaData ?? new RecordTypeTraitMetaData();
            MetaData = currentMetaData with { Label = value };
        }
    }
    private RecordTypeTraitMetaData? m_metaData;
    /// <inheritdoc />
    public RecordTypeTraitMetaData? MetaData
    {
        get => m_metaData;
        set => m_metaData = value;
    }
    #endregion
    #region RelatedRecordTypeId
    private string? m_relatedRecordTypeId;
    /// <inheritdoc />
    public string? RelatedRecordTypeId
    {
        get => m_relatedRecordTypeId;
        set => m_relatedRecordTypeId = value;
    }
    #endregion
    #region Required
    /// <summary>
    /// True if it is required field (trait) for a record type. This meta data is deprecated! Use caution.
    /// </summary>
    [Obsolete("This meta data is deprecated! Use caution.")]
    public bool Required
    {
        get => MetaData?.Required ?? false;
        set
        {
            // Same copy-on-write as IsLabel; the other metadata flags are left as they were.
            var currentMetaData = MetaData ?? new RecordTypeTraitMetaData();
            MetaData = currentMetaData with { Required = value };
        }
    }
    #endregion
    #region Hidden
    /// <summary>
    /// True if a trait should be hidden. Not meta data - no influence over anything.
    /// </summary>
    public bool Hidden
    {
        get => MetaData?.Hidden ?? false;
        set
        {
            // Same copy-on-write as IsLabel, so setting Hidden also creates metadata when there
            // was none.
            var currentMetaData = MetaData ?? new RecordTypeTraitMetaData();
            MetaData = currentMetaData with { Hidden = value };
        }
    }
    #endregion
    #region Trait
    private Trait m_trait;
    /// <summary>
    /// The trait inherited. From "original . trait".
    /// </summary>
    public Trait Trait
    {
        get => m_trait;
        set => m_trait = value;
    }
    /// <summary>
    /// The trait ID. From "original . trait . id".
    /// </summary>
    public string TraitId => Trait.Id;
    #endregion

    /// <inheritdoc />
    public override RecordTypeTrait ToImmutableObject()
    {
        if (Original != null)
        {
            // Internal record type and trait are set through the with-expression, so the original
            // record is never changed.
            var immutable = Original with
            {
                InternalRecordType = RecordType,
                InternalTrait = Trait,
                MetaData = MetaData,
                RelatedRecordTypeId = RelatedRecordTypeId,
                SortOrder = SortOrder
            };
            // The Id is set after the with-expression because it is not one of the init members
            // copied there.
            immutable.SetId(Id);
            // Record equality decides whether anything changed; if nothing did, the original
            // reference is returned, so callers can compare by reference.
            return immutable == Original ? Original : immutable;
        }
        // Make sure ID is based on the name IF the ID currently doesn't match the name
        var normalizedName = JsonSerializeHelper.NormalizeId(Trait.Name, true, true);
        if (normalizedName is not null)
        {
            // The prefix is cut to the name's length, since the normalized form may be longer. For
            // example, a 4-character name with a 6-character normalized form checks only the first
            // 4 characters. This line assumes Trait.Name is not null once normalization succeeds.
            var normalizedInputLimit = normalizedName[..Math.Min(normalizedName.Length, Trait.Name!.Length)];
            if (!Id.StartsWith(normalizedInputLimit))
                Id = string.IsNullOrEmpty(Trait.Name) ? Id : RecordTypeTrait.GenerateRecordTypeTraitId(null, Trait) ?? Id;
        }
        // Stores the new immutable as Original, so the next call goes through the
        // compare-and-reuse path above.
        return Original = new RecordTypeTrait(RecordType, Trait, null, Id)
        {
            MetaData = MetaData,
            RelatedRecordTypeId = RelatedRecordTypeId,
            SortOrder = SortOrder
        };
    }
    #region PrintMembers / ToString
    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("MutableRecordTypeTrait");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("RecordType = ");
        builder.Append(RecordType);
        builder.Append(", RecordTypeId = ");
        builder.Append(RecordTypeId);
        builder.Append(", SortOrder = ");
        builder.Append(SortOrder);
        builder.Append(", IsLabel = ");
        builder.Append(IsLabel);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", RelatedRecordTypeId = ");
        builder.Append(RelatedRecordTypeId);
        builder.Append(", Required = ");
        builder.Append(Required);
        builder.Append(", Hidden = ");
        builder.Append(Hidden);
        builder.Append(", Trait = ");
        builder.Append(Trait);
        builder.Append(", TraitId = ");
        builder.Append(TraitId);
        return true;
    }
    #endregion
    #region GetHashCode / Equals

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Must cover the same fields as Equals below; add any new field to both.
        return ((((base.GetHashCode() * -1521134295 + EqualityComparer<RecordType?>.Default.GetHashCode(m_recordType)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(m_sortOrder)) * -1521134295 + EqualityComparer<RecordTypeTraitMetaData?>.Default.GetHashCode(m_metaData)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(m_relatedRecordTypeId)) * -1521134295 + EqualityComparer<Trait?>.Default.GetHashCode(m_trait);
    }

    /// <inheritdoc />
    public virtual bool Equals(MutableRecordTypeTrait? other)
    {
        // Compares the backing fields, not the derived ids or flags; the flags are already covered
        // through m_metaData.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<RecordType?>.Default.Equals(m_recordType, other.m_recordType) && EqualityComparer<int?>.Default.Equals(m_sortOrder, other.m_sortOrder) && EqualityComparer<RecordTypeTraitMetaData?>.Default.Equals(m_metaData, other.m_metaData) && EqualityComparer<string?>.Default.Equals(m_relatedRecordTypeId, other.m_relatedRecordTypeId) && EqualityComparer<Trait?>.Default.Equals(m_trait, other.m_trait));
    }
    /// <inheritdoc />
    protected MutableRecordTypeTrait(MutableRecordTypeTrait original) : base(original)
    {
        m_recordType = original.m_recordType;
        m_sortOrder = original.m_sortOrder;
        m_metaData = original.m_metaData;
        m_relatedRecordTypeId = original.m_relatedRecordTypeId;
        m_trait = original.m_trait;
    }
    #endregion
}
