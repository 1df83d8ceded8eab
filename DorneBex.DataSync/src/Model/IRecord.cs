using Newtonsoft.Json;
using DorneBex.DataSync.Model.MetaData;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Represents an observation record from the user database.
/// </summary>
public interface IRecord : IUintaData
{
    /// <summary>
    /// Contains the spatial extents of all geometry traits for this record. Is null when record has no geometry traits.
    /// </summary>
    [JsonProperty("extent")]
    BoundingBox BoundingBox { get; }
    /// <summary>
    /// Represents the providence, most importantly for sorting. For a given record, this value is 
    /// initially populated automatically, but these sources may be overwritten by user selection.
    /// 1.) Record date according to the default record type associated date trait (indexed at 0)
    /// 2.) Record date according to another date trait if user enabled DateIndex
    /// 3.) Record created or updated datetime according to user settings
    /// </summary>
    [JsonProperty("date")]
    DateTimeOffset Date { get; }
    /// <summary>
    /// Gets or sets the record type of this record
    /// </summary>
    RecordType RecordType { get; }
    /// <summary>
    /// Gets the user-assigned record type identifier. This value may change if the user customizes
    /// their RecordType hierarchy. Do not use this value as a stable identifier.
    /// </summary>
    [JsonProperty("type_id")]
    string RecordTypeId { get; }

    /// <summary>
    /// Gets or sets user-configureable metadata for this record
    /// </summary>
    [JsonProperty("metadata")]
    [JsonConverter(typeof(ConcreteTypeMetaDataSerializationConverter<RecordMetaData>))]
    RecordMetaData MetaData { get; }

    /// <summary>
    /// Gets or sets the value used to display the observation on the user database and on the Layer Unit
    /// </summary>
    [JsonProperty("name")]
    string Name { get; }

    /// <summary>
    /// Contains foreground color for the marker on the map of this object with its settings
    /// </summary>
    [JsonProperty("color")]
    string Color { get; }

    /// <summary>
    /// Contains the icon for the marker on the map
    /// </summary>
    [JsonProperty("icon")]
    int Icon { get; }

    /// <summary>
    /// Contains the style properties for the marker on the map of this object with its settings
    /// </summary>
    [JsonProperty("style")]
    DorneBex.DataSync.Model.MetaData.StyleMetaData Style { get; }

    /// <summary>
    /// JSON key "pid". IRecordType uses "pid" for GroupParentId and "npid" for its subsection
    /// parent, so the same key means different things on the two types.
    /// </summary>
    [JsonProperty("pid")]
    string? SubsectionParentId { get; }

    /// <summary>
    /// Null when the record has no reserved name.
    /// </summary>
    [JsonProperty("reserv_name")]
    string? ReservedName { get; }

    /// <summary>
    /// Nullable: null means archive state was never set, which is not the same as false.
    /// </summary>
    [JsonProperty("archive")]
    bool? Archived { get; }

    /// <summary>
    /// Asynchronously retrieves the record's trait data
    /// </summary>
    /// <param name="includeDeleted">When true, fetches any existing data and sets the value of any trait with no existing data to deleted. Useful for determining when actual assignment for reserved traits occur.</param>
    /// <returns></returns>
    Task<IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>> FetchTraitData(bool includeDeleted = false);
    /// <summary>
    /// List of cached data. Empty until FetchTraitData is called.
    /// </summary>
    IReadOnlyDictionary<string, ITraitData> TraitData { get; }
}
