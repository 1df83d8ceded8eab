namespace DorneBex.Gis.Geometry;

/// <summary>
/// The 3D line geometry (<see cref="GeometryType.Line3D"/>) under the name the data layer uses.
/// </summary>
public class Line3D : Polyline3D
{
    public Line3D(IEnumerable<Point3D> points) : base(points)
    {
    }
}
