/*
 * Measures area and length and builds a display string for a geometry; display options default to
 * GeometryDisplayOptions.Default.
 */
using DorneBex.Gis.Units;

namespace DorneBex.Gis.Geometry;

public interface IGeometryMeasurements
{
    Area GetArea(IGeometry geometry);
    string GetDisplayValue(IGeometry geometry, GeometryDisplayOptions displayOptions = GeometryDisplayOptions.Default);
    GeoDistance GetLength(IGeometry geometry);
}
