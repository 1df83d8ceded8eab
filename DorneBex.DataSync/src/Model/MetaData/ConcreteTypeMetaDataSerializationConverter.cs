using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Reads metadata as the concrete <typeparamref name="T"/>, whether it arrives as a JSON object or
/// as JSON text in a string, and writes it with the metadata serializer settings.
/// </summary>
public class ConcreteTypeMetaDataSerializationConverter<T> : JsonConverter where T : MetaDataBase
{
    public override bool CanConvert(Type objectType) => typeof(MetaDataBase).IsAssignableFrom(objectType);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        switch (reader.TokenType)
        {
            case JsonToken.Null:
            case JsonToken.Undefined:
                return null;
            case JsonToken.String:
                var text = (string?)reader.Value;
                return string.IsNullOrWhiteSpace(text) ? null : MetaDataBase.Deserialize<T>(text);
            default:
                return MetaDataBase.Deserialize<T>(JToken.Load(reader).ToString(Formatting.None));
        }
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteRawValue(MetaDataBase.Serialize(value));
    }
}
