/*
 * Geometry kinds; for points, lines and polygons, odd values are 3D.
 */
namespace DorneBex.Gis.Geometry;

public enum GeometryType
{
    Point2D = 0x0,
    Point3D = 0x1,
    Line2D = 0x2,
    Line3D = 0x3,
    Polygon2D = 0x4,
    Polygon3D = 0x5,
    MultiGeometry = 0x6,
    Grid3D = 0x7
}
