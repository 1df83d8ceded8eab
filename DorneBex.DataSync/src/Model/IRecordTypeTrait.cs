using Newtonsoft.Json;
using DorneBex.DataSync.Model.MetaData;
using Newtonsoft.Json.Converters;

namespace DorneBex.DataSync.Model;

/// <summary>
/// EAV Representation of the a Trait for the record, also providing various one off typings
/// e.g. - SortOrder, IsLabel and IsDefault
/// </summary>
public interface IRecordTypeTrait : IUintaData
{
    /// <summary>
    /// Gets the record type the record type trait is within
    /// </summary>
    RecordType RecordType { get; }

    /// <summary>
    /// Gets the unique identifier of the record type which has this trait.
    /// </summary>
    [JsonProperty("type_id")]
    string RecordTypeId { get; }

    /// <summary>
    /// Gets the sort ordering for the record type trait
    /// </summary>
    [JsonProperty("sort_order")]
    int? SortOrder { get; }

    /// <summary>
    /// True if Trait is core definition for OfflineTraits, OnlineTraits, Date, Accuracy, CaptureMethod ect
    /// </summary>
    [JsonProperty("label")]
    bool IsLabel { get; }

    /// <summary>
    /// Returns the MetaData object related to this trait on this record type
    /// </summary>
    [JsonProperty("metadata")]
    [JsonConverter(typeof(ConcreteTypeMetaDataSerializationConverter<RecordTypeTraitMetaData>))]
    RecordTypeTraitMetaData MetaData { get; }

    /// <summary>
    /// Id of the record type that this trait links to, when the trait holds a link.
    /// </summary>
    [JsonProperty("rel_type_id")]
    string RelatedRecordTypeId { get; }
    /// <summary>
    /// The JSON key is "require", without the trailing d. It must stay that way to read data that
    /// was already stored.
    /// </summary>
    [JsonProperty("require")]
    bool Required { get; }
    [JsonProperty("hidden")]
    bool Hidden { get; }
    /// <summary>
    /// Has no JsonProperty, so only TraitId is written to JSON and this object must be resolved
    /// from storage.
    /// </summary>
    Trait Trait { get; }
    [JsonProperty("trait_id")]
    string TraitId { get; }
}
