using DorneBex.DataSync.Model.MetaData;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model;

/// <summary>
/// RecordType models the template hierarchy node associated with a record
/// </summary>
public partial interface IRecordType : IUintaData
{
    /// <summary>
    /// Gets the label of this record type
    /// </summary>
    [JsonProperty("name")]
    string Name { get; }

    /// <summary>
    /// Gets the designer appointed description of this template
    /// </summary>
    [JsonProperty("description")]
    string Description { get; }

    /// <summary>
    /// JSON key "pid" holds the group parent. The subsection parent is stored under "npid".
    /// </summary>
    [JsonProperty("pid")]
    string GroupParentId { get; }

    /// <summary>
    /// The converter deserializes into the concrete RecordTypeMetaData type rather than an
    /// abstraction.
    /// </summary>
    [JsonProperty("metadata"), JsonConverter(typeof(ConcreteTypeMetaDataSerializationConverter<RecordTypeMetaData>))]
    RecordTypeMetaData MetaData { get; }

    /// <summary>
    /// Map marker style settings for this record type.
    /// </summary>
    [JsonProperty("style")]
    StyleMetaData Style { get; }

    /// <summary>
    /// JSON key "npid". IRecord stores its subsection parent under "pid" instead.
    /// </summary>
    [JsonProperty("npid")]
    string SubsectionParentId { get; }

    /// <summary>
    /// Reserved name used to find this type by name; see ITemplateStorage.LookupReservedAsync.
    /// </summary>
    [JsonProperty("reserv_name")]
    string ReservedName { get; }
}
