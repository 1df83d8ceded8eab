/*
 * Gives an editable record view of a decimal trait datum whose values are held as double. It
 * converts back to an immutable DecimalTraitData carrying the same trait, Id, display text and
 * values. ToString prints the base members followed by ValueType, and equality and hashing rely
 * solely on the base record.
 */
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableDecimalTraitData : MutableTraitData<DecimalTraitData, double>
{
    protected override Type EqualityContract => typeof(MutableDecimalTraitData);

    public MutableDecimalTraitData(DecimalTraitData original) : base(original)
    {
    }


    /// <summary>
    /// Display text may be omitted here, unlike in the sibling constructors, and any number of
    /// values can follow as params.
    /// </summary>
    public MutableDecimalTraitData(Trait trait, string? displayText = null, params double[] value) : base(trait, displayText, value)
    {
    }

    /// <summary>
    /// Re-reads Trait.ValueType on every access, so it reflects the trait's current value type
    /// rather than a snapshot.
    /// </summary>
    public DecimalValueTypes? ValueType => (DecimalValueTypes?)Trait.ValueType;

    protected override DecimalTraitData CreateNewImmutableObject()
    {
        return new DecimalTraitData(Trait, Id, DisplayText, Values);
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("MutableDecimalTraitData");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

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

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public virtual bool Equals(MutableDecimalTraitData? other)
    {
        return this == (object?)other || base.Equals(other);
    }

    protected MutableDecimalTraitData(MutableDecimalTraitData original) : base(original)
    {
    }
}
