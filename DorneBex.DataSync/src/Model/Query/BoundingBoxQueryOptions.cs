/*
 * Whether a query returns no bounding box, only the box, or the box with its records.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.Query;

[JsonConverter(typeof(JsonStringEnumConverter<BoundingBoxQueryOptions>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum BoundingBoxQueryOptions
{
    None,
    BoundingBoxOnly,
    BoundingBoxAndRecords
}
