/*
 * Reads DateTimeOffset from Unix-millisecond integers, strings or JToken dates, and writes through
 * the wrapped DatasyncIsoDateTimeConverter. Anything the early branches do not settle falls to
 * that converter, so integers read here are written back in its format, not as numbers.
 */
using Microsoft.Datasync.Client.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Helpers;

public class DateTimeOffsetUnixConverter : JsonConverter<DateTimeOffset>
{
    private readonly JsonConverter _default;

    public DateTimeOffsetUnixConverter()
    {
        _default = new DatasyncIsoDateTimeConverter();
    }

    public override DateTimeOffset ReadJson(JsonReader reader, Type objectType, DateTimeOffset existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Integer)
        {
            long unixTime = Convert.ToInt64(reader.Value);
            // Integers are taken as milliseconds since the Unix epoch: 1000 becomes one second
            // past the epoch with offset zero.
            return DateTimeOffset.FromUnixTimeMilliseconds(unixTime);
        }
        if (reader.TokenType == JsonToken.Null)
        {
            // JSON null gives default(DateTimeOffset) rather than an error.
            return default;
        }
        if (reader is JTokenReader jTokenReader)
        {
            if (jTokenReader.CurrentToken?.Type == JTokenType.String)
            {
                var value = jTokenReader.CurrentToken.Value<string>();
                // A string that fails to parse is not rejected here; it drops to the default
                // converter below.
                if (DateTimeOffset.TryParse(value, out var dto))
                    return dto;
            }
            else if (jTokenReader.CurrentToken?.Type == JTokenType.Date)
            {
                var value = jTokenReader.CurrentToken.Value<DateTime>();
                // Date tokens are shifted to local time before the implicit conversion to
                // DateTimeOffset.
                return value.ToLocalTime();
            }
        }
        var result = _default.ReadJson(reader, objectType, existingValue, serializer);
        if (result is DateTime dt)
            return dt;
        if (result is DateTimeOffset dto2)
            return dto2;
        throw new JsonException("Unexpected JSON format for DateTimeOffset.");
    }

    public override void WriteJson(JsonWriter writer, DateTimeOffset value, JsonSerializer serializer)
    {
        _default.WriteJson(writer, value, serializer);
    }
}
