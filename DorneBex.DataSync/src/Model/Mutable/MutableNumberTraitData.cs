/*
 * Supplies a mutable record for whole-number trait data held as long values. It converts back to
 * an immutable NumberTraitData with the same trait, Id, display text and values. It adds no
 * members of its own, so printing, equality and hashing all pass straight through to the base
 * record.
 */
using DorneBex.DataSync.Model.TraitData;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableNumberTraitData : MutableTraitData<NumberTraitData, long>
{
    protected override Type EqualityContract => typeof(MutableNumberTraitData);

    public MutableNumberTraitData(NumberTraitData original) : base(original)
    {
    }

    public MutableNumberTraitData(Trait trait, string displayText, params long[] value) : base(trait, displayText, value)
    {
    }

    protected override NumberTraitData CreateNewImmutableObject()
    {
        return new NumberTraitData(Trait, Id, DisplayText, Values);
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("MutableNumberTraitData");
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
        return base.PrintMembers(builder);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public virtual bool Equals(MutableNumberTraitData? other)
    {
        return this == (object?)other || base.Equals(other);
    }

    /// <summary>
    /// Copy constructor used by with-expressions; there is no extra state to copy.
    /// </summary>
    protected MutableNumberTraitData(MutableNumberTraitData original) : base(original)
    {
    }
}
