using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.Model.TraitData;

/// <summary>Base Trait data with a wrapper to convert values between objects.</summary>
public record NumberTraitData : TraitData<long>
{
    /// <remarks>Constructor for new display component data.</remarks>
    public NumberTraitData(Trait trait, string? displayText = null, params long[] value)
        : this(trait, null, displayText, value)
    {
    }

    /// <remarks>Constructor for new display component data.</remarks>
    public NumberTraitData(Trait trait, string? id, string? displayText = null, params long[] value)
        : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, value, displayText, id), trait)
    {
    }

    /// <summary>
    /// Used when rebuilding from a stored entity; a null storage falls back to the trait's storage
    /// in the base.
    /// </summary>
    internal NumberTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage? storage)
        : base(traitData, trait, storage)
    {
    }

    /// <summary>The trait value type of the trait as <see cref="NumberValueTypes" />.</summary>
    public NumberValueTypes? ValueType => (NumberValueTypes?)Trait.ValueType;

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("NumberTraitData");
        builder.Append(" { ");
        // A custom ToString is written because an explicit ToString in the base would otherwise
        // hide the record's generated output.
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

        builder.Append("ValueType = ");
        builder.Append(ValueType.ToString());
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // No fields are added here, so the hash and equality come entirely from TraitData<long>.
        return base.GetHashCode();
    }

    /// <inheritdoc />
    public virtual bool Equals(NumberTraitData? other)
    {
        // Compares parsed values only when both sides have already been read from JSON; see
        // TraitData.Equals.
        return (object)this == other || base.Equals(other);
    }

    /// <inheritdoc />
    protected NumberTraitData(NumberTraitData original) : base(original)
    {
    }
}
