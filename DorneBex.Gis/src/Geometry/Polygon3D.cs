using System.Globalization;

namespace DorneBex.Gis.Geometry;

/// <summary>
/// A polygon of 3D rings; the first ring is the outer boundary, any others are holes.
/// </summary>
public class Polygon3D : IGeometry
{
    public Polygon3D(IList<IList<Point3D>> rings)
    {
        Rings = rings ?? new List<IList<Point3D>>();
    }

    public Polygon3D(IList<Point3D> outerRing) : this(new List<IList<Point3D>> { outerRing })
    {
    }

    public IList<IList<Point3D>> Rings { get; }

    public virtual GeometryType GeometryType => GeometryType.Polygon3D;

    public virtual byte[] ToWkb() => WkbFactory.GetWkbFromPolygon3D(this);

    public virtual string ToWKt() =>
        "POLYGON Z (" + string.Join(", ", Rings.Select(r =>
            "(" + string.Join(", ", r.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.X} {p.Y} {p.Z}"))) + ")")) + ")";
}
