using Newtonsoft.Json;
using DorneBex.DataSync.Model.MetaData;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Modeling the behavior of a type of data point which may be captured within a `Record`
/// </summary>
public interface ITrait : IUintaData
{
    /// <summary>
    /// User-facing name for the trate
    /// </summary>
    [JsonProperty("name")]
    string Name { get; }

    /// <summary>
    /// Defines the data type of this trat
    /// </summary>
    [JsonProperty("type")]
    DataType DataType { get; }

    /// <summary>
    /// Optional description of the trait
    /// </summary>
    [JsonProperty("desc")]
    string Description { get; }

    /// <summary>
    /// Gets or Sets metadata settings associated with this trait
    /// </summary>
    [JsonProperty("metadata"), JsonConverter(typeof(ConcreteTypeMetaDataSerializationConverter<TraitMetaData>))]
    TraitMetaData MetaData { get; }
    /// <summary>
    /// Id of the record type that link data from this trait points to.
    /// </summary>
    [JsonProperty("rel_type_id")]
    string RelatedRecordTypeId { get; }
    /// <summary>
    /// Kept as a plain int rather than an enum, because how it is read depends on DataType through
    /// the matching *ValueTypes enum.
    /// </summary>
    [JsonProperty("value_type")]
    int? ValueType { get; }
    /// <summary>
    /// Name by which a reserved trait can be looked up.
    /// </summary>
    [JsonProperty("reserv_name")]
    string ReservedName { get; }
}
