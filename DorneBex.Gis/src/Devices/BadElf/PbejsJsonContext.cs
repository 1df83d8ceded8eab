using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneBex.Gis.Devices.BadElf;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(BadElfPbejsCommand.PbejsMessage))]
internal partial class PbejsJsonContext : JsonSerializerContext
{
}
