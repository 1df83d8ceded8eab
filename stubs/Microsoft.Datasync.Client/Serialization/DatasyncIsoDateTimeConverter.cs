// Stand-in for Microsoft.Datasync.Client (not served): writes dates as ISO 8601 UTC with milliseconds, reads ISO text or dates.
using System.Globalization;
using Newtonsoft.Json;

namespace Microsoft.Datasync.Client.Serialization;

/// <summary>
/// Converts DateTime and DateTimeOffset values, nullable or not, to and from JSON: writes UTC text
/// with milliseconds, reads strings, dates or Unix milliseconds, and gives the type's default when
/// a non-nullable target reads null.
/// </summary>
public class DatasyncIsoDateTimeConverter : JsonConverter
{
    internal const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    public override bool CanConvert(Type objectType)
    {
        var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
        return type == typeof(DateTime) || type == typeof(DateTimeOffset);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
        DateTimeOffset? value = reader.Value switch
        {
            null => null,
            DateTimeOffset dto => dto,
            DateTime dt => dt.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)) : new DateTimeOffset(dt),
            string s when string.IsNullOrEmpty(s) => null,
            string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
            long ms => DateTimeOffset.FromUnixTimeMilliseconds(ms),
            _ => throw new JsonSerializationException($"Cannot read {reader.Value} as a date"),
        };

        if (value == null)
        {
            return objectType == type ? Activator.CreateInstance(type) : null;
        }

        // Boxed apart: in one conditional the DateTime would be widened back to a DateTimeOffset.
        return type == typeof(DateTime) ? (object)value.Value.UtcDateTime : value.Value;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        switch (value)
        {
            case null:
                writer.WriteNull();
                break;
            case DateTimeOffset dto:
                writer.WriteValue(dto.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
                break;
            case DateTime dt:
                writer.WriteValue(dt.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
                break;
            default:
                throw new JsonSerializationException($"Cannot write {value.GetType()} as a date");
        }
    }
}
