/*
 * Matching modes for a boolean column in queries; the OrNull members also accept a null column.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.Query;

[JsonConverter(typeof(JsonStringEnumConverter<BooleanColumnQuery>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum BooleanColumnQuery
{
    False,
    True,
    TrueOrNull,
    FalseOrNull,
}
