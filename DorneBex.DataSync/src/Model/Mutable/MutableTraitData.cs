using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitData;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Model.Mutable;

/// <summary>
/// Extensions for the <see cref="MutableTraitData"/> class.
/// </summary>
public static class MutableTraitData
{
    /// <summary>
    /// Create a mutable trait data object based on the specified value.
    /// </summary>
    /// <param name="original"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static IMutableTraitData<T> Create<T>(T original) where T : TraitDataBase
    {
        // The switch is ordered most specific first, so any trait type deriving from another
        // listed type must appear above its base or it will never be reached.
        object? mutable = original switch
        {
            GeoSpatialTraitData geoSpatialTraitData => new MutableGeospatialTraitData(geoSpatialTraitData),
            BoolTraitData boolTraitData => new MutableBoolTraitData(boolTraitData),
            DateTimeTraitData dateTimeTraitData => new MutableDateTimeTraitData(dateTimeTraitData),
            DecimalTraitData decimalTraitData => new MutableDecimalTraitData(decimalTraitData),
            BlobTraitData blobTraitData => new MutableBlobTraitData(blobTraitData),
            AttachmentTraitData attachmentTraitData => new MutableAttachmentTraitData(attachmentTraitData),
            LinkTraitData linkTraitData => new MutableLinkTraitData(linkTraitData),
            NumberTraitData numberTraitData => new MutableNumberTraitData(numberTraitData),
            StringTraitData stringTraitData => new MutableStringTraitData(stringTraitData),
            _ => null,
        };
        // The cast assumes each mutable wrapper implements IMutableTraitData for the exact runtime
        // type passed in; a mismatch throws InvalidCastException here.
        if (mutable != null) return (IMutableTraitData<T>)mutable;

        // Logging is skipped when the trait data has no storage attached, but the fallback below
        // still runs.
        original.Storage?.Logger.LogWarning("Failed to create mutable trait data based on:\n{TraitData}", original);
        original.Storage?.Logger.LogError("Fallback to Generic trait data for {Name}", original.GetType().Name);
        // Unmatched types are rebuilt as generic trait data from entity, trait and storage only,
        // so any type-specific value on the original is not carried over.
        return (IMutableTraitData<T>)(object)new MutableGenericTraitData(original as GenericTraitData ?? 
            new GenericTraitData(original.Entity, original.Trait, original.Storage));
    }

    /// <summary>
    /// Convert a trait data object to a mutable trait data object.
    /// </summary>
    /// <param name="traitData"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static IMutableTraitData<T> ToEditableObject<T>(this T traitData) where T : TraitDataBase => Create(traitData);
}
