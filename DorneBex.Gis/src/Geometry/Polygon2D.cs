using System.Globalization;

namespace DorneBex.Gis.Geometry;

/// <summary>
/// A polygon of 2D rings; the first ring is the outer boundary, any others are holes.
/// </summary>
public class Polygon2D : IGeometry
{
    public Polygon2D(IList<IList<Point2D>> rings)
    {
        Rings = rings ?? new List<IList<Point2D>>();
    }

    public Polygon2D(IList<Point2D> outerRing) : this(new List<IList<Point2D>> { outerRing })
    {
    }

    public IList<IList<Point2D>> Rings { get; }

    public virtual GeometryType GeometryType => GeometryType.Polygon2D;

    public virtual byte[] ToWkb() => WkbFactory.GetWkbFromPolygon2D(this);

    public virtual string ToWKt() =>
        "POLYGON (" + string.Join(", ", Rings.Select(r =>
            "(" + string.Join(", ", r.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.X} {p.Y}"))) + ")")) + ")";
}
