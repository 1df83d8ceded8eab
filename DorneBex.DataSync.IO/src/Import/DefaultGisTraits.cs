using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// The geometry fields a schemaless GIS import files its points, lines and polygons under; their
/// reserved names ("PointGeometry", ...) key the record sets of each kind.
/// </summary>
public class DefaultGisTraits
{
    public ImportableGeometryField PointGeometry { get; } = ImportableField.ForGeometry(GeoSpatialValueTypes.Point);

    public ImportableGeometryField LineGeometry { get; } = ImportableField.ForGeometry(GeoSpatialValueTypes.Line);

    public ImportableGeometryField PolygonGeometry { get; } = ImportableField.ForGeometry(GeoSpatialValueTypes.Polygon);
}
