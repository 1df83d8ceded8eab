using System.Text.Json.Serialization;

namespace ELBELIA.Alta.Cloud
{
    /// <summary>
    /// Nests an application's metadata under the "mirus" key of the cloud project metadata.
    /// </summary>
    public sealed record CloudMetaDataWrapper<T>([property: JsonPropertyName("mirus")] T Mirus);
}
