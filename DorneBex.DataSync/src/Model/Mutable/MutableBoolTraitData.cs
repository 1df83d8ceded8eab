/*
 * Editable form of boolean trait data that keeps a single bool, wrapping it in a one-element
 * collection both when built and when converted back.
 */
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableBoolTraitData : MutableTraitData<BoolTraitData, bool>
{
    public MutableBoolTraitData(BoolTraitData original)
        : base(original)
    {
    }

    public MutableBoolTraitData(Trait trait, string displayText, bool value) : base(trait, displayText, [value])
    {
    }

    protected override BoolTraitData CreateNewImmutableObject()
    {
        return new BoolTraitData(Trait, Id, DisplayText, [Value]);
    }
}
