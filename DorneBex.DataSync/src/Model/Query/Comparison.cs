using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorneBex.DataSync.Model.Query;

/// <summary>
/// Newtonsoft reads this through ComparisonSerializationConverter, which also accepts the older
/// "Comparison:Type" form.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter<Comparison>))]
[Newtonsoft.Json.JsonConverter(typeof(ComparisonSerializationConverter))]
public enum Comparison
{
    // Value must be equal to the provided operand;
    // For comparison data types, default equality behavior includes related data. 
    // Use TraitDataType to query for 
    Equal,
    // Value must be greater than the provided operand
    GreaterThan,
    // Value must be less than the provided operand
    LessThan,
    // Value must be greater than or equal to the provided operand;
    GreaterThanOrEqual,
    // Value must be less than or equal to the provided operand;
    LessThanOrEqual,
    // String value must contain the operand
    Contains,
    // String value must not contain the operand
    DoesNotContain,
    // Value is not exactly null or empty
    IsNotNullOrEmpty,
    // Value matched null or empty
    IsNullOrEmpty,
    // Value must not be equal to the provided operand
    NotEqual,
    // Provided operand must be sequence of exactly two elements that represent a range, inclusive of the provided value.
    Between,
}

/// <summary>
/// Handles the legacy format in upper and lower-case variants.
/// </summary>
internal class ComparisonSerializationConverter : Newtonsoft.Json.Converters.StringEnumConverter
{
    /// <summary>
    /// Only the naming strategy is set. Integer input stays allowed by the base converter's
    /// default.
    /// </summary>
    public ComparisonSerializationConverter() : base(namingStrategy: new Newtonsoft.Json.Serialization.DefaultNamingStrategy()
    {
        ProcessDictionaryKeys = false
    })
    { }

    /// <summary>
    /// Accepts only string tokens. Any other token type throws JsonSerializationException.
    /// </summary>
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.String)
        {
            // A null string value throws instead of falling back to a default comparison.
            var enumText = reader.Value?.ToString();
            if (enumText is null)
                throw new JsonSerializationException("Unable to determine query comparison type");
            // A legacy value such as "equal:String" splits into ["equal", "String"]. Only the
            // first part is used.
            string[] parts = LegacyExtractFromFormat(enumText);
            
            // With one part, the whole text is parsed ignoring case, so "greaterthan" becomes
            // GreaterThan. An unknown name makes Enum.Parse throw.
            if (parts.Length == 1)
                return Enum.Parse<Comparison>(enumText, ignoreCase: true);
            // The old data type suffix is thrown away here. It is not moved into TraitDataType.
            return Enum.Parse<Comparison>(parts[0], ignoreCase: true);
        }
        else
            throw new JsonSerializationException($"Unable to deserialize object of type {objectType.Name}");
    }

    /// <summary>
    /// Previously the serializer recorded both the comparison and the trait value type if provided,
    /// but this has become a problem for compatibility, so now comparisons and trait data types should
    /// be separate properties on the TraitFilter entry.
    /// </summary>
    string[] LegacyExtractFromFormat(string enumText)
    {
        // Blank pieces are removed, so "Equal:" gives a single part and ":" gives none. With no
        // parts, parts[0] is then read.
        var parts = enumText.Split(':', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // More than two pieces, for example "a:b:c", is rejected with a FormatException.
        if (parts.Length > 2)
            throw new FormatException("Unable to determine query comparison type");
        return parts;
    }
}
