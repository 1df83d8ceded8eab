/*
 * Editable copy of a Trait. One constructor copies every editable member from an existing Trait,
 * which becomes Original; the other starts from just a name and a data type. Callers change the
 * properties and then call ToImmutableObject. If Original exists, it derives a new Trait from it
 * with a with-expression and returns Original itself when nothing differs. Otherwise it constructs
 * a fresh Trait and stores it as Original, so later calls take the derive path. Equality and
 * hashing cover the six backing fields on top of the base's members, and the protected copy
 * constructor serves record with-expressions.
 */
using JetBrains.Annotations;
using DorneBex.DataSync.Model.MetaData;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

/// <summary>
/// A mutable <see cref="Trait"/> that lets you modifier it and then "rebuilds" / immutates it again.
/// </summary>
[PublicAPI]
[SuppressMessage("Design", "CA1010:Generic interface should also be implemented", Justification = "<Pending>")]
public record MutableTrait : MutableUintaData<Trait>, ITrait, IUintaData, IEquatable<MutableTrait>
{
    /// <inheritdoc />
    protected override Type EqualityContract => typeof(MutableTrait);

    #region Constructors
    /// <summary>
    /// Creates a new mutable trait from an existing (immutable) trait.
    /// </summary>
    /// <param name="trait"></param>
    public MutableTrait(Trait trait)
    : base(trait)
    {
        // Copying all six members means that, as long as Id also still matches, a
        // ToImmutableObject call with no edits yields a copy equal to Original and returns
        // Original itself.
        Name = trait.Name;
        DataType = trait.DataType;
        Description = trait.Description;
        MetaData = trait.MetaData;
        RelatedRecordTypeId = trait.RelatedRecordTypeId;
        ValueType = trait.ValueType;
    }

    /// <summary>
    /// Creates a brand new trait from scratch.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="dataType"></param>
    public MutableTrait(string? name, DataType dataType) : base()
    {
        // Description, MetaData, RelatedRecordTypeId and ValueType stay null, and no trait is
        // passed to the base, so the first ToImmutableObject takes the construction branch.
        Name = name;
        DataType = dataType;
    }
    #endregion
    /// <inheritdoc />
    public override Trait ToImmutableObject()
    {
        if (Original != null)
        {
            // The with-expression keeps every member of Original not listed here and replaces the
            // six editable ones with this object's current values.
            var immutable = Original with
            {
                Name = Name,
                DataType = DataType,
                Description = Description,
                MetaData = MetaData,
                RelatedRecordTypeId = RelatedRecordTypeId,
                ValueType = ValueType
            };
            // Id is not part of the with-expression and is carried across by calling SetId on the
            // new copy before the comparison.
            immutable.SetId(Id);
            // Record equality compares the copy against Original; if they match, the copy is
            // dropped and callers keep receiving the same instance.
            if (immutable == Original)
                return Original;
            // When Original is still active, it is left in place, so later calls keep deriving
            // from and comparing against the older Trait while this caller gets the new one.
            if (!Original.IsActive) // If it isn't active / no records are using it, we overwrite it for GC to pick up to save memory
                Original = immutable;
            return immutable;
        }
        // The constructor receives Name, DataType and Id, plus two further arguments passed as
        // null. The result is stored as Original, so the next call uses the with-expression
        // branch.
        return Original = new Trait(Name, DataType, null, null, Id)
        {
            Description = Description,
            MetaData = MetaData,
            RelatedRecordTypeId = RelatedRecordTypeId,
            ValueType = ValueType,
        };
    }
    #region Name
    private string? m_name;
    /// <inheritdoc />
    public string? Name
    {
        get => m_name;
        set => m_name = value;
    }
    #endregion
    #region DataType
    private DataType m_dataType;
    /// <inheritdoc />
    public DataType DataType
    {
        get => m_dataType;
        set => m_dataType = value;
    }
    #endregion
    #region Description
    private string? m_description;
    /// <inheritdoc />
    public string? Description
    {
        get => m_description;
        set => m_description = value;
    }
    #endregion
    #region MetaData
    private TraitMetaData? m_metaData;
    /// <inheritdoc />
    public TraitMetaData? MetaData
    {
        get => m_metaData;
        set => m_metaData = value;
    }
    #endregion
    #region ValueType
    /// <summary>
    /// Stored as a plain int; MutableStringTraitData reads it back through an enum cast, so any int
    /// put here surfaces there unchanged.
    /// </summary>
    private int? m_valueType;
    /// <inheritdoc />
    public int? ValueType
    {
        get => m_valueType;
        set => m_valueType = value;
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

    #region PrintMembers / ToString
    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("MutableTrait");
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
        // The base members print first; the separator is added only when the base reports it wrote
        // something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", DataType = ");
        builder.Append(DataType);
        builder.Append(", Description = ");
        builder.Append(Description);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", RelatedRecordTypeId = ");
        builder.Append(RelatedRecordTypeId);
        builder.Append(", ValueType = ");
        builder.Append(ValueType);
        return true;
    }
    #endregion
    #region GetHashCode / Equals

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Each field is folded in with the multiplier -1521134295, in the same order Equals
        // compares them; the arithmetic wraps on overflow in the default unchecked context.
        return (((((base.GetHashCode() * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(m_name)) * -1521134295 + EqualityComparer<DataType>.Default.GetHashCode(m_dataType)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(m_description)) * -1521134295 + EqualityComparer<TraitMetaData?>.Default.GetHashCode(m_metaData)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(m_relatedRecordTypeId)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(m_valueType);
    }

    /// <inheritdoc />
    public virtual bool Equals(MutableTrait? other)
    {
        // Passes on reference identity; otherwise the base must agree and each of the six fields
        // must match by its default comparer.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<string?>.Default.Equals(m_name, other.m_name) && EqualityComparer<DataType>.Default.Equals(m_dataType, other.m_dataType) && EqualityComparer<string?>.Default.Equals(m_description, other.m_description) && EqualityComparer<TraitMetaData?>.Default.Equals(m_metaData, other.m_metaData) && EqualityComparer<string?>.Default.Equals(m_relatedRecordTypeId, other.m_relatedRecordTypeId) && EqualityComparer<int?>.Default.Equals(m_valueType, other.m_valueType));
    }
    /// <inheritdoc />
    protected MutableTrait(MutableTrait original) : base(original)
    {
        // Used by with-expressions; reference-typed fields such as MetaData are shared between the
        // copy and its source.
        m_name = original.m_name;
        m_dataType = original.m_dataType;
        m_description = original.m_description;
        m_metaData = original.m_metaData;
        m_relatedRecordTypeId = original.m_relatedRecordTypeId;
        m_valueType = original.m_valueType;
    }
    #endregion
}
