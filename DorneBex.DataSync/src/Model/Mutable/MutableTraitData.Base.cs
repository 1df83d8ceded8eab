/*
 * Shared state for mutable trait data: trait, display text, update time, version, and the deleted
 * and skipped flags. These are either read off an existing TraitDataBase and its Entity, or set
 * from a trait and display text with the current time. Value storage, value count, clearing and
 * first-time construction of the immutable object are left abstract for subclasses. The explicit
 * interface members route both IMutableTraitData views of Original and ToImmutableObject to the
 * inherited typed versions.
 */
using JetBrains.Annotations;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

/// <summary>
/// Base class that can be used in mutable trait datas.
/// </summary>
[PublicAPI]
public abstract record MutableTraitData<T> : MutableUintaObject<T>, IMutableTraitData<T>, IMutableTraitData, ITraitData, IEquatable<MutableTraitData<T>> where T : TraitDataBase
{
    /// <inheritdoc />
    protected override Type EqualityContract => typeof(MutableTraitData<T>);

    /// <inheritdoc />
    protected MutableTraitData(T original): base(original)
    {
        // Trait, time and display text come from the original's properties, while Deleted and
        // Version come from its Entity.
        Trait = original.Trait;
        UpdatedAt = original.UpdatedAt;
        DisplayText = original.DisplayText;
        Deleted = original.Entity.Deleted;
        Version = original.Entity.Version;
        // The skipped state is inferred from the display text; the array-based ToImmutableObject
        // writes the skip character back when IsSkipped is set.
        IsSkipped = original.DisplayText == TraitDataBase.SkipCharacter;
    }
    /// <inheritdoc />
    protected MutableTraitData(Trait trait, string? displayText)
    {
        // Version stays 0, and Deleted and IsSkipped stay false for data built this way.
        Trait = trait;
        DisplayText = displayText;
        // Local time with its offset; the stored form is Unix milliseconds, which does not depend
        // on the offset.
        UpdatedAt = DateTimeOffset.Now;
    }

    /// <inheritdoc />
    public bool IsSkipped
    {
        get;
        set;
    }
    /// <inheritdoc />
    public int Version
    {
        get;
        set;
    }
    /// <inheritdoc />
    public bool Deleted
    {
        get;
        set;
    }
    /// <summary>
    /// Both constructors assign Trait, and TraitId and DataType dereference it on every read.
    /// </summary>
    private Trait m_trait = default!;
    /// <inheritdoc />
    public Trait Trait
    {
        get => m_trait;
        set => m_trait = value;
    }
    /// <inheritdoc />
    public string TraitId => Trait.Id;

    private DateTimeOffset m_UpdatedAt;
    /// <summary>
    /// Gets the client-computed <see cref="DateTimeOffset"/> representing when this entity was created
    /// at or last updated. Normally this is a read-only field, but if you set the value to
    /// non-null before submitting a modification, it will be used in place of the actual
    /// last updated date.
    /// </summary>
    public DateTimeOffset UpdatedAt
    {
        get => m_UpdatedAt;
        set => m_UpdatedAt = value;
    }
    /// <inheritdoc />
    public DataType DataType => Trait.DataType;
    /// <inheritdoc />
    public object?[] Values => GetValues();
    /// <inheritdoc />
    public abstract int ValuesCount { get; }
    private string? m_DisplayText;
    /// <inheritdoc />
    public string? DisplayText
    {
        get => m_DisplayText;
        set => m_DisplayText = value;
    }
    /// <inheritdoc />
    public abstract object?[] GetValues();
    /// <inheritdoc />
    public abstract void ClearAndMarkDeleted();
    #region ToImmutableObject
    /// <inheritdoc />
    TraitDataBase? IMutableTraitData.Original => Original;
    /// <inheritdoc cref="IMutableTraitData.ToImmutableObject" />
    protected abstract T CreateNewImmutableObject();
    /// <inheritdoc />
    T IMutableTraitData<T>.ToImmutableObject() => ToImmutableObject();
    /// <inheritdoc />
    DorneBex.DataSync.Model.TraitData.TraitDataBase IMutableTraitData.ToImmutableObject() => ToImmutableObject();
    #endregion
    #region PrintMembers / ToString
    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("MutableTraitData");
        builder.Append(" { ");
        // Subclasses override ToString with their own type name and reuse this PrintMembers chain.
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
        // Values calls GetValues, and appending the array prints its type name, not its elements.
        builder.Append("IsSkipped = ");
        builder.Append(IsSkipped);
        builder.Append(", Version = ");
        builder.Append(Version);
        builder.Append(", Deleted = ");
        builder.Append(Deleted);
        builder.Append(", Trait = ");
        builder.Append(Trait);
        builder.Append(", TraitId = ");
        builder.Append(TraitId);
        builder.Append(", UpdatedAt = ");
        builder.Append(UpdatedAt);
        builder.Append(", DataType = ");
        builder.Append(DataType);
        builder.Append(", Values = ");
        builder.Append(Values);
        builder.Append(", ValuesCount = ");
        builder.Append(ValuesCount);
        builder.Append(", DisplayText = ");
        builder.Append(DisplayText);
        return true;
    }
#endregion
    #region GetHashCode / Equals

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Folds the six state members into the base hash with the same multiplier and in the same
        // order that Equals compares them.
        return (((((base.GetHashCode() * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsSkipped)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Version)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Deleted)) * -1521134295 + EqualityComparer<Trait>.Default.GetHashCode(m_trait)) * -1521134295 + EqualityComparer<DateTimeOffset>.Default.GetHashCode(m_UpdatedAt)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(m_DisplayText);
    }

    /// <inheritdoc />
    public virtual bool Equals(MutableTraitData<T>? other)
    {
        // Passes on reference identity; otherwise the base must agree and each state member must
        // match.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<bool>.Default.Equals(IsSkipped, other.IsSkipped) && EqualityComparer<int>.Default.Equals(Version, other.Version) && EqualityComparer<bool>.Default.Equals(Deleted, other.Deleted) && EqualityComparer<Trait>.Default.Equals(m_trait, other.m_trait) && EqualityComparer<DateTimeOffset>.Default.Equals(m_UpdatedAt, other.m_UpdatedAt) && EqualityComparer<string?>.Default.Equals(m_DisplayText, other.m_DisplayText));
    }
    /// <inheritdoc />
    protected MutableTraitData(MutableTraitData<T> original) : base(original)
    {
        // The copy shares the Trait reference with its source; the other members are value types
        // or strings.
        IsSkipped = original.IsSkipped;
        Version = original.Version;
        Deleted = original.Deleted;
        m_trait = original.m_trait;
        m_UpdatedAt = original.m_UpdatedAt;
        m_DisplayText = original.m_DisplayText;
    }
    #endregion
}
