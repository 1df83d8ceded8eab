/*
 * Defines the value kinds a trait can hold and has both JSON libraries exchange them as names:
 * System.Text.Json through its generic string converter, Newtonsoft through the converter below.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace DorneBex.DataSync.Model;

[JsonConverter(typeof(JsonStringEnumConverter<DataType>))]
[Newtonsoft.Json.JsonConverter(typeof(DataTypeSerializationConverter))]
public enum DataType
{
    [EnumMember(Value = "string")]
    String,
    [EnumMember(Value = "number")]
    Number,
    [EnumMember(Value = "decimal")]
    Decimal,
    [EnumMember(Value = "bool")]
    Bool,
    [EnumMember(Value = "datetime")]
    DateTime,
    [EnumMember(Value = "logic")]
    Logic,
    [EnumMember(Value = "link")]
    Link,
    /// <summary>
    /// Blob is fixed at 8, so 7 is unused and GeoSpatial and Attachment become 9 and 10.
    /// </summary>
    [EnumMember(Value = "blob")]
    Blob = 8,
    [EnumMember(Value = "geospatial")]
    GeoSpatial,
    [EnumMember(Value = "attachment")]
    Attachment,
}

[ExcludeFromCodeCoverage(Justification = "No need for explicit coverage")]
internal class DataTypeSerializationConverter : Newtonsoft.Json.Converters.StringEnumConverter
{
    /// <summary>
    /// Because integers are disallowed, input such as 1 fails instead of reading as Number.
    /// </summary>
    public DataTypeSerializationConverter() : base(new Newtonsoft.Json.Serialization.DefaultNamingStrategy() { ProcessDictionaryKeys = false }, allowIntegerValues: false)
    { }
}
