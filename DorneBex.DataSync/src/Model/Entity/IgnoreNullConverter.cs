/*
 * Serializes any value through a fresh serializer that skips null members; reading falls back to
 * the caller's serializer unchanged.
 */
using System;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Entity;

/// <summary>
///     Omits NULL values when serializing entities
/// </summary>
public class IgnoreNullConverter : JsonConverter
{
    /// <inheritdoc />
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // Only the contract resolver is carried over, so member naming matches the outer
        // serializer while its other settings are not applied.
        var settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore, ContractResolver = serializer.ContractResolver
        };
        var ser = JsonSerializer.Create(settings);
        ser.Serialize(writer, value);
    }

    /// <inheritdoc />
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue,
        JsonSerializer serializer)
    {
        return serializer.Deserialize(reader, objectType);
    }

    /// <inheritdoc />
    public override bool CanConvert(Type objectType)
    {
        return true;
    }
}
