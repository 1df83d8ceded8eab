/*
 * Geometry that reports its kind and serializes to WKB or WKT.
 */
namespace DorneBex.Gis.Geometry;

public interface IGeometry
{
    GeometryType GeometryType { get; }
    byte[] ToWkb();
    string ToWKt();
}
