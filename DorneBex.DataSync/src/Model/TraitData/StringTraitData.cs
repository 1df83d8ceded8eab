using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.Model.TraitData;

/// <summary>Base Trait data with a wrapper to convert values between objects.</summary>
public record StringTraitData : TraitData<string>
{
    /// <remarks>Constructor for new display component data.</remarks>
    public StringTraitData(Trait trait, string? displayText = null, params string[] value)
        : this(trait, null, displayText, value)
    {
    }

    /// <remarks>Constructor for new display component data.</remarks>
    StringTraitData(Trait trait, string? id, string? displayText = null, params string[] value)
        : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, value, displayText, id), trait)
    {
    }

    /// <summary>Create new trait with given ID.. </summary>
    /// <param name="trait">Trait</param>
    /// <param name="id">ID</param>
    /// <param name="displayText">Display display text</param>
    /// <param name="values">Values to set</param>
    public static StringTraitData CreateWithId(Trait trait, string id, string? displayText, params string[] values) => new (trait, id, displayText, values);

    /// <summary>
    /// Used when rebuilding from a stored entity; a null storage falls back to the trait's storage
    /// in the base.
    /// </summary>
    internal StringTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage? storage)
        : base(traitData, trait, storage)
    {
    }

    /// <summary>The trait value type of the trait as <see cref="StringValueTypes" />.</summary>
    public StringValueTypes? ValueType => (StringValueTypes?)Trait.ValueType;

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("StringTraitData");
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
        return base.GetHashCode();
    }

    /// <inheritdoc />
    public virtual bool Equals(StringTraitData? other)
    {
        // No fields are added here, so equality comes entirely from TraitData<string>.
        return (object)this == other || base.Equals(other);
    }

    /// <inheritdoc />
    protected StringTraitData(StringTraitData original) : base(original)
    {
    }
}
