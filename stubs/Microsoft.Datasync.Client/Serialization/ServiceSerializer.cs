// Stand-in for Microsoft.Datasync.Client (not served): turns table items into JSON and back with the client's settings.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Serialization;

public class ServiceSerializer
{
    public ServiceSerializer(DatasyncSerializerSettings? settings = null)
    {
        SerializerSettings = settings ?? new DatasyncSerializerSettings();
    }

    public DatasyncSerializerSettings SerializerSettings { get; }

    internal JsonSerializer JsonSerializer => JsonSerializer.Create(SerializerSettings);

    /// <summary>
    /// Serializes an item; a <see cref="JToken"/> is returned as it is.
    /// </summary>
    public JToken Serialize(object? value, Type? type = null)
    {
        if (value is JToken token)
            return token;
        return value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer);
    }

    public T? Deserialize<T>(JToken? token)
        => token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>(JsonSerializer);

    /// <summary>
    /// Parses JSON text without turning date-like strings into dates.
    /// </summary>
    internal static JToken? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader);
    }
}
