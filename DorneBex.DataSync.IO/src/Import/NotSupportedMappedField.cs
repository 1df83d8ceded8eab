/*
 * Placeholder mapping for a trait with no usable source field, sourced only from
 * ImportableField.GeneratedId.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import;

public sealed class NotSupportedMappedField : MappedImportableField
{
    public NotSupportedMappedField(Trait trait) : base(trait, [ImportableField.GeneratedId])
    {
    }
}
