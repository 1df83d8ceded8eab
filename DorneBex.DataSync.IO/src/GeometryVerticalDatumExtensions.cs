using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using DorneBex.Gis;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;
using NetTopologySuite.Geometries;

namespace DorneBex.DataSync.IO;

/// <summary>
/// Extension methods for vertical datum support on geometry and serialized GeoJSON (e.g. ellipsoidal heights in the vertex's Z).
/// </summary>
public static class GeometryVerticalDatumExtensions
{
    /// <summary>
    /// Gets the elevation (Z) to use for the given vertical datum.
    /// For Ellipsoid, uses <see cref="GnssPosition.EllipsoidalHeight"/> when present; otherwise uses Z.
    /// </summary>
    public static double GetElevationForVerticalDatum(this Point2D point, VerticalDatum datum)
    {
        // A 2D point has no elevation, so NaN is returned and callers drop Z.
        if (point is not Point3D p3)
            return double.NaN;
        if (datum == VerticalDatum.Ellipsoidal)
        {
            // The ellipsoidal height is used only when present and not NaN; otherwise Z (the geoid
            // height) is the fallback even under Ellipsoid.
            if (p3 is GnssPosition gnss && gnss.EllipsoidalHeight is { } h && !double.IsNaN(h))
                return h;
        }
        return p3.Z;
    }

    /// <summary>
    /// Builds a NetTopologySuite geometry from the serialized GeoJSON, applying vertical datum for Z (geoid vs ellipsoidal heights).
    /// Returns null when the datum is not Ellipsoid or the geometry type is not supported, so the caller can fall back to parsing GeoJSON.
    /// </summary>
    public static Geometry? ToNtsGeometryWithVerticalDatum(this GeospatialValue? geoValue, VerticalDatum datum, GeometryFactory? factory = null)
    {
        // Geoid needs no Z rewrite, so null tells the caller to parse the stored GeoJSON instead.
        if (geoValue is null || datum != VerticalDatum.Ellipsoidal)
            return null; // Let caller use ToGeoJson() and NTS GeoJsonReader
        factory ??= GeometryFactory.Default;
        IGeometry? geometry = geoValue.DeserializeGeometry();
        return geometry switch
        {
            Point3D point => factory.CreatePoint(ToCoordinate(point, datum)),
            Line3D line => factory.CreateLineString(line.Points.Select(p => ToCoordinate(p, datum)).ToArray()),
            Polygon3D polygon when polygon.Rings?.Count > 0 => factory.CreatePolygon(
                factory.CreateLinearRing(polygon.Rings[0].Select(p => ToCoordinate(p, datum)).ToArray()),
                polygon.Rings.Skip(1).Select(r => factory.CreateLinearRing(r.Select(p => ToCoordinate(p, datum)).ToArray())).ToArray()),
            _ => null
        };
    }

    /// <summary>
    /// Returns GeoJSON string built from the serialized GeoJSON with the given vertical datum applied to Z values.
    /// When <paramref name="datum"/> is Geoid, returns <see cref="GeospatialValue.GeoJson"/>; when <paramref name="geoValue"/> is null, returns null.
    /// When Ellipsoid, returns GeoJSON built from NTS geometry with Z selected per the datum.
    /// </summary>
    public static string? ToGeoJsonWithVerticalDatum(this GeospatialValue? geoValue, VerticalDatum datum)
    {
        if (geoValue is null)
            return null;
        if (datum != VerticalDatum.Ellipsoidal)
            return geoValue.GeoJson;
        try
        {
            Geometry? geometry = geoValue.ToNtsGeometryWithVerticalDatum(datum);
            // Unsupported geometry types yield null and fall back to the stored GeoJSON unchanged.
            return geometry is not null ? GeoJson.ToGeoJson(geometry) : geoValue.GeoJson;
        }
        catch (Exception)
        {
            return geoValue.GeoJson; // Fall back to stored GeoJSON if conversion fails
        }
    }

    private static Coordinate ToCoordinate(Point3D point, VerticalDatum datum)
    {
        double elevation = point.GetElevationForVerticalDatum(datum);
        // Points with no elevation become 2D coordinates so no NaN Z is written.
        if (!double.IsNaN(elevation))
            return new CoordinateZ(point.X, point.Y, elevation);
        return new Coordinate(point.X, point.Y);
    }
}
