/*
 * Base class for per-application token data. It serializes the runtime subclass as compact
 * camelCase JSON.
 */
using System.Text.Json;

namespace DorneBex.WebApi.Shared.Models.Token;

public abstract class ApplicationSpecificData
{
    /// <summary>
    /// Passing GetType() makes the serializer write the subclass's properties, for example deviceId
    /// and isTrial. Serializing as the base type would give an empty object.
    /// </summary>
    public string ToJsonString() => JsonSerializer.Serialize(
        this,
        this.GetType(),
        new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        }
    );
}
