/*
 * Editable form of attachment trait data holding AttachmentInfo values, started either from an
 * existing immutable object or from a trait, display text and values, and turned back into an
 * immutable object on request.
 */
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableAttachmentTraitData : MutableTraitData<AttachmentTraitData, AttachmentInfo>
{
    public MutableAttachmentTraitData(AttachmentTraitData original)
        : base(original)
    {
    }

    public MutableAttachmentTraitData(Trait trait, string displayText, params AttachmentInfo[]? value)
        : base(trait, displayText, value)
    {
    }

    public AttachmentValueTypes? ValueType => (AttachmentValueTypes?)Trait.ValueType;

    protected override AttachmentTraitData CreateNewImmutableObject()
    {
        // This immutable constructor takes display text before Id, so keep that argument order.
        return new AttachmentTraitData(Trait, DisplayText, Id, Values);
    }
}
