using Newtonsoft.Json;

namespace DorneBex.DataSync.Template;

/// <summary>
/// A reference to a geoid model used for vertical datum transformations.
/// </summary>
public sealed record GeoidModelReference
{
    /// <summary>
    /// Parameterless constructor for JSON deserialization.
    /// </summary>
    public GeoidModelReference() { }

    public GeoidModelReference(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    /// <summary>
    /// The geoid model identifier (e.g., "geoid18_onshore").
    /// </summary>
    [JsonProperty(PropertyName = "id")]
    public string? Id { get; init; }

    /// <summary>
    /// Human-readable display name for the geoid model.
    /// Useful when the mobile app doesn't have the geoid file.
    /// </summary>
    [JsonProperty(PropertyName = "displayName")]
    public string? DisplayName { get; init; }
}
