using DorneBex.Gis.Geometry;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.IO;

public static class NetTopologySuiteExtensions
{
    public static Point3D ToPoint3D(this Coordinate coordinate) => new Point3D(coordinate.X, coordinate.Y, coordinate.Z);

    public static Coordinate ToCoordinate(this Point2D point) => new Coordinate(point.X, point.Y);

    public static CoordinateZ ToCoordinate(this Point3D point) => new CoordinateZ(point.X, point.Y, point.Z);

    /// <summary>
    /// Reads an attribute by round-tripping it through JSON, so T can be any JSON-deserializable
    /// type. Throws when the attribute is null, and throws JsonException when the text is not valid
    /// JSON for T.
    /// </summary>
    public static T? GetAttribute<T>(this Feature feature, string attributeName)
    {
        var attribute = feature.Attributes[attributeName];

        //If this is an instance of attributes table, serialize it as json to recombine it
        if (attribute is AttributesTable nestedTable)
        {
            //Recombine the table into a json object to be deserialized so nested objects aren't converted to dictionaries
            attribute = JsonSerializer.Serialize(nestedTable.GetNames().ToDictionary(key => key, key => nestedTable[key]));
        }

        // Plain strings must already be JSON text. For example, an attribute with value 42 gives
        // "42", which deserializes to int 42, but a bare word such as abc fails.
        var byteValue = attribute is string or null ? attribute.ToString()! : JsonSerializer.Serialize(attribute, attribute.GetType());

        // An empty string returns default(T) instead of failing to deserialize.
        if (string.IsNullOrEmpty(byteValue))
        {
            return default;
        }

        var options = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        return JsonSerializer.Deserialize<T>(byteValue, options);
    }
}
