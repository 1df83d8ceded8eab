/*
 * Editable form of blob trait data whose values are byte arrays, built either from an existing
 * immutable object or from a trait, display text and byte arrays, and converted back to an
 * immutable object on request.
 */
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableBlobTraitData : MutableTraitData<BlobTraitData, byte[]>
{
    public MutableBlobTraitData(BlobTraitData original)
        : base(original)
    {
    }
    public MutableBlobTraitData(Trait trait, string displayText, params byte[]?[]? value)
        : base(trait, displayText, value)
    {
    }

    public BlobValueTypes? ValueType => (BlobValueTypes?)Trait.ValueType;

    protected override BlobTraitData CreateNewImmutableObject()
    {
        return new BlobTraitData(Trait, Id, DisplayText, Values);
    }
}
