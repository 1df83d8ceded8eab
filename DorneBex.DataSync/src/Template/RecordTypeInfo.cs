/*
 * Describes a record type for JSON: id, name and parent ids are serialized, while the style stays
 * out and surfaces only through Icon and Color.
 */
using Newtonsoft.Json;

namespace DorneBex.DataSync.Template;

public record RecordTypeInfo(
    [property: JsonProperty("id")]
    string Id,
    [property: JsonProperty("Name")]
    string Name,
    [field: JsonIgnore]
    Model.MetaData.StyleMetaData Style)
{
    [JsonProperty("groupParentId")]
    public string? GroupParentId { get; init; }

    [JsonProperty("subsectionParentId")]
    public string? SubsectionParentId { get; init; }

    [JsonIgnore]
    public int? Icon => Style.Icon;
    [JsonIgnore]
    public string? Color => Style.Color;
    /// <summary>
    /// True once a subsection parent id is set, whatever the group parent id holds.
    /// </summary>
    [JsonIgnore]
    public bool IsSubsection => SubsectionParentId != null;
}
