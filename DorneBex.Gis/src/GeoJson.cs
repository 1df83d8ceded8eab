/*
 * Converts NetTopologySuite geometries to and from GeoJSON text through serializers built by
 * NetTopologySuite.IO on top of Newtonsoft.Json. A shared serializer with SRID 4326 handles the
 * default paths. CreateSerializer builds others for the ToGeoJson overload. Reading always goes
 * through the shared serializer, and the generic FromGeoJson casts its result.
 */
using System.IO;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;

namespace DorneBex.Gis;

public static class GeoJson
{
    public static readonly JsonSerializer Serializer = CreateSerializer(4326);

    /// <summary>
    /// Passes 3 as the coordinate dimension to GeoJsonSerializer.Create, and builds the factory so
    /// geometries it reads carry the given SRID.
    /// </summary>
    public static JsonSerializer CreateSerializer(int srid) => GeoJsonSerializer.Create(NtsGeometryServices.Instance.CreateGeometryFactory(srid), 3);

    public static string ToGeoJson(this NetTopologySuite.Geometries.Geometry geometry) => ToGeoJson(geometry, Serializer);

    public static string ToGeoJson(this NetTopologySuite.Geometries.Geometry geometry, JsonSerializer serializer)
    {
        using var stringWriter = new StringWriter();
        using var jsonWriter = new JsonTextWriter(stringWriter);
        serializer.Serialize(jsonWriter, geometry);

        return stringWriter.ToString();
    }

    public static NetTopologySuite.Geometries.Geometry FromGeoJson(string geoJson)
    {
        using var stringReader = new StringReader(geoJson);
        using var jsonReader = new JsonTextReader(stringReader);
        return Serializer.Deserialize<NetTopologySuite.Geometries.Geometry>(jsonReader);
    }

    /// <summary>
    /// The cast throws InvalidCastException when the parsed geometry is not a T, for example a
    /// LineString requested as a Polygon.
    /// </summary>
    public static T FromGeoJson<T>(string geoJson) where T : NetTopologySuite.Geometries.Geometry => (T)FromGeoJson(geoJson);
}
