/*
 * Whether a date trait starts at the current day or stays empty; both JSON libraries exchange it
 * by name.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.MetaData;

[JsonConverter(typeof(JsonStringEnumConverter<DateTraitDefaultType>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum DateTraitDefaultType
{
    Today,
    Empty
}
