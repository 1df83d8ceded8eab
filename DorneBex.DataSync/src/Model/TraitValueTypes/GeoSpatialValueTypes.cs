/*
 * Geometry kinds for a geospatial trait's ValueType; Grid jumps to 100, leaving 5 through 99
 * unused.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.Logic;

namespace DorneBex.DataSync.Model.TraitValueTypes;

[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum GeoSpatialValueTypes
{
    Default = 0,
    Point = 1,
    Line = 2,
    Polygon = 3,
    MultiGeometry = 4,
    Grid = 100
}
