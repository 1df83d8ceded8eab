/*
 * Mutable string trait data. An instance is built either from an existing StringTraitData or from
 * a trait, a display text and string values. The values are kept in the array-based base, and
 * CreateNewImmutableObject builds a StringTraitData from the trait, Id, display text and values
 * when the base's ToImmutableObject has no Original. StringType adds no state of its own, so
 * equality and hashing defer entirely to the base.
 */
using JetBrains.Annotations;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using System;
using System.Linq;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

/// <summary>
/// A mutable <see cref="StringTraitData"/> that lets you modifier it and then "rebuilds" / immutates it again.
/// </summary>
[PublicAPI]
public record MutableStringTraitData : MutableTraitData<StringTraitData, string>, IEquatable<MutableStringTraitData>
{
#pragma warning disable IDE0130 // Namespace does not match folder structure
    /// <inheritdoc />
    protected override Type EqualityContract => typeof(MutableStringTraitData);
    
    /// <inheritdoc />
    public MutableStringTraitData(StringTraitData original) : base(original)
    {
    }
    
    /// <inheritdoc />
    public MutableStringTraitData(Trait trait, string displayText, params string[] value) : base(trait, displayText, value)
    {
    }
    /// <summary>
    /// The string value type (same as Trait.ValueType)
    /// </summary>
    public StringValueTypes? StringType
    {
        // Computed on every read from the trait's current ValueType by a nullable enum cast, so it
        // tracks whatever the trait holds and is never stored.
        get => ((StringValueTypes?) Trait.ValueType);
    }
    /// <inheritdoc />
    protected override StringTraitData CreateNewImmutableObject()
        => StringTraitData.CreateWithId(Trait, Id, DisplayText, Values);
    #region PrintMembers / ToString
    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("MutableStringTraitData");
        builder.Append(" { ");
        // PrintMembers always returns true, so the space before the closing brace is always
        // appended.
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
        // Base members print first, then StringType, which is the only member this type adds.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("StringType = ");
        builder.Append(StringType);
        return true;
    }
#endregion
    #region GetHashCode / Equals

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Uses only the base hash, which matches Equals below because it also compares nothing
        // beyond the base.
        return base.GetHashCode();
    }

    /// <inheritdoc />
    public virtual bool Equals(MutableStringTraitData? other)
    {
        // The reference check only short-circuits; otherwise the result is whatever the
        // array-based base decides.
        return ReferenceEquals(this, other) || base.Equals(other);
    }
    /// <inheritdoc />
    protected MutableStringTraitData(MutableStringTraitData original) : base(original)
    {
    }
    #endregion
}
