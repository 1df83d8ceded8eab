/*
 * Adds typed array storage for values to the mutable trait data base. Values come either as a
 * fresh copy of an existing TraitData's values or as the params array given to the constructor.
 * Value reads and writes the first element. ToImmutableObject turns the current state into a new
 * entity and returns Original unchanged when that entity is equal to Original's. Subclasses supply
 * CreateNewImmutableObject for the first build and may override ConvertToEntityValue to change how
 * values are serialized. Equality compares the values array by reference, not by content.
 */
using JetBrains.Annotations;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

/// <summary>
/// Base class that can be used in subclasses where the TraitData values should be stored in an array.
/// </summary>
[PublicAPI]
public abstract record MutableTraitData<TData, TValue> : MutableTraitData<TData>, IEquatable<MutableTraitData<TData, TValue>> where TData : TraitData<TValue>
{
#pragma warning disable IDE0130 // Namespace does not match folder structure
    /// <inheritdoc />
    protected override Type EqualityContract => typeof(MutableTraitData<TData, TValue>);

    /// <inheritdoc />
    protected MutableTraitData(TData original) : base(original)
    {
        // The spread builds a new array, so writing Values[0] through Value does not touch the
        // immutable original's storage.
        Values = [.. original.Values];
    }

    /// <inheritdoc />
    protected MutableTraitData(Trait trait, string? displayText, params TValue[] value) : base(trait, displayText)
    {
        // The params array is stored as is, so a caller passing an explicit array shares it with
        // this object.
        Values = value;
    }
    /// <inheritdoc />
    public TValue Value
    {
        // Gives default(TValue) when there are no values.
        get => Values.FirstOrDefault();
        set
        {
            // A null value empties the array, a non-null value overwrites slot 0 in place when one
            // exists, and otherwise a one-element array is made. For example, with Values [a, b],
            // setting c gives [c, b], and setting null gives [].
            if (value is null)
                Values = [];
            else if (Values.Length > 0)
                Values[0] = value;
            else
                Values = [value];
        }
    }
    /// <summary>
    /// Starts as an empty array, so Value, ValuesCount and GetValues work before anything is
    /// assigned.
    /// </summary>
    private TValue?[] m_values = [];
    /// <inheritdoc />
    public TValue?[] Values
    {
        get => m_values;
        set => m_values = value;
    }
    /// <inheritdoc />
    public override int ValuesCount => Values.Length;
    /// <inheritdoc />
    public override object?[] GetValues() => Values as object?[] ?? [.. Values.Cast<object?>()];

    /// <inheritdoc />
    public override void ClearAndMarkDeleted()
    {
        // Clears the content and sets the Deleted flag.
        Values = [];
        Deleted = true;
        DisplayText = null;
    }
    /// <summary>
    /// Used in <see cref="ToImmutableObject"/> to set <see cref="TraitDataEntity.ValuesArrayJson"/>
    /// </summary>
    /// <param name="values"></param>
    protected internal virtual string ConvertToEntityValue(TValue[] values)
        => MetaDataBase.Serialize(values)!;
    /// <inheritdoc />
    public override TData ToImmutableObject()
    {
        if (Original != null)
        {
            // Values go through ConvertToEntityValue, a skipped item stores the skip character
            // instead of DisplayText, and UpdatedAt is stored as Unix milliseconds.
            var entity = Original.Entity with
            {
                ValuesArrayJson = ConvertToEntityValue(Values),
                TraitId = TraitId,
                DisplayText = IsSkipped ? TraitDataBase.SkipCharacter : DisplayText,
                DataType = DataType,
                Deleted = Deleted,
                Updated = UpdatedAt.ToUnixTimeMilliseconds(),
                Version = Version
            };
            // Only entity fields decide reuse. Replacing Trait with another instance that has the
            // same Id and DataType therefore still returns Original.
            if (Original.Entity == entity)
                return Original;
            // Casting to TraitData<TValue> lets the with-expression run on the generic type; the
            // result is cast back to TData.
            var immutable = (TData)((TraitData<TValue>)Original with
            {
                Trait = Trait,
                Values = Values,
                Entity = entity
            });
            if (!Original.IsActive) // If it isn't active / no records are using it, we overwrite it for GC to pick up to save memory
                Original = immutable;
            return immutable;
        }
        Original = CreateNewImmutableObject();
        // Patches the new object only when this instance is marked skipped and the built one is
        // not. It then writes the skip character as display text and an empty values array.
        if (Original.IsSkipped != IsSkipped && IsSkipped)
            Original = (TData)((TraitData<TValue>)Original with
            {
                Entity = Original.Entity with
                {
                    DisplayText = TraitDataBase.SkipCharacter,
                    ValuesArrayJson = "[]" // no values that isn't skipped characters
                }
            });
        // Reads the timestamp back from the built object, so this instance carries the exact time
        // that was stored.
        UpdatedAt = Original.UpdatedAt;
        return Original;
    }
    #region PrintMembers / ToString
    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("MutableTraitData");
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
        builder.Append("Value = ");
        builder.Append(Value);
        builder.Append(", Values = ");
        builder.Append(Values);
        return true;
    }
    #endregion
    #region GetHashCode / Equals

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The default comparer for arrays uses reference identity, so two instances with equal
        // contents in different arrays hash and compare as different.
        return base.GetHashCode() * -1521134295 + EqualityComparer<TValue?[]>.Default.GetHashCode(m_values);
    }

    /// <inheritdoc />
    public virtual bool Equals(MutableTraitData<TData, TValue>? other)
    {
        return ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<TValue?[]>.Default.Equals(m_values, other.m_values);
    }
    /// <inheritdoc />
    protected MutableTraitData(MutableTraitData<TData, TValue> original) : base(original)
    {
        // The copy shares the same array instance, so an in-place write through Value on either
        // one is seen by both.
        m_values = original.m_values;
    }
    #endregion
}
