using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Represents any object that may be stored, queried, traversed and synced.
/// </summary>
public interface IUintaData
{
    /// <summary>
    /// Gets the unique identifier for this object.
    /// </summary>
    [JsonProperty("id", Required = Required.Always)]
    string Id { get; }

    /// <summary>
    /// Gets an enum that consistently identifies a backend entity (e.g. template, record etc.)
    /// </summary>
    [JsonProperty("type", Required = Required.Always)]
    [JsonConverter(typeof(StringEnumConverter))]
    [JsonIgnore]
    UintaDataType EntityType { get; }
}
