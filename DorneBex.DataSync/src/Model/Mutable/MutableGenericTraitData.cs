/*
 * Provides a mutable record for trait data of any value type, held as plain objects, and rebuilds
 * an immutable GenericTraitData through a freshly created TraitDataEntity. Printing, equality and
 * hashing add nothing to the base record. Each constructor call takes one value rather than a
 * params array.
 */
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitData;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableGenericTraitData : MutableTraitData<GenericTraitData, object>
{
    protected override Type EqualityContract => typeof(MutableGenericTraitData);

    public MutableGenericTraitData(GenericTraitData original) : base(original)
    {
    }

    public MutableGenericTraitData(Trait trait, string displayText, object value) : base(trait, displayText, value)
    {
    }


    /// <summary>
    /// Each call passes DateTimeOffset.Now to TraitDataEntity.Create, so the time handed over is
    /// that of the conversion, not of the original data.
    /// </summary>
    protected override GenericTraitData CreateNewImmutableObject()
    {
        // The immutable object carries this wrapper's Id.
        return new GenericTraitData(TraitDataEntity.Create(Trait.Id, DateTimeOffset.Now, 0, Trait.DataType, Values, DisplayText, Id), Trait);
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("MutableGenericTraitData");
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

    public virtual bool Equals(MutableGenericTraitData? other)
    {
        return this == (object?)other || base.Equals(other);
    }

    protected MutableGenericTraitData(MutableGenericTraitData original) : base(original)
    {
    }
}
