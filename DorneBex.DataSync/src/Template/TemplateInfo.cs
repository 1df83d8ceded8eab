/*
 * Holds a template's display details for JSON; description and color are left out of the output
 * when null.
 */
using Newtonsoft.Json;

namespace DorneBex.DataSync.Template;

public record TemplateInfo(string Name, int Icon, string? Color)
{
    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string? Description { get; set; }

    /// <summary>
    /// Redeclares the positional Name as a settable property so it serializes under the lowercase
    /// key.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; } = Name;

    [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
    public int Icon { get; set; } = Icon;

    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public string? Color { get; set; } = Color;
}
