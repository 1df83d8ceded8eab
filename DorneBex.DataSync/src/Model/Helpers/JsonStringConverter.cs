/*
 * Treats a string property as embedded JSON. Text that parses is written as raw JSON, and
 * non-string tokens are read back as their JSON text.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Helpers;

public class JsonStringConverter : JsonConverter<string>
{
    public override void WriteJson(JsonWriter writer, string? value, JsonSerializer serializer)
    {
        if (value != null)
        {
            try
            {
                var jtoken = JToken.Parse(value);
                // Any text that parses is written unquoted, so "{\"a\":1}" becomes an object and
                // "42" becomes a number.
                writer.WriteRawValue(value);
            }
            catch (JsonReaderException)
            {
                // Text that is not JSON is written as a quoted, escaped string literal.
                writer.WriteRawValue(JsonConvert.SerializeObject(value));
            }
        }
        else
        {
            writer.WriteRawValue(value);
        }
    }

    public override string? ReadJson(JsonReader reader, Type objectType, string? existingValue, bool hasExistingValue,
        JsonSerializer serializer)
    {
        if (reader.Value is string s)
        {
            return s;
        }
        if (reader.Value == null && reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        try
        {
            // Objects, arrays and other tokens come back as their raw JSON text; a failure yields
            // null.
            return JRaw.Create(reader).ToString();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
