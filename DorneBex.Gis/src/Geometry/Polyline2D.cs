/*
 * Holds an open 2D line as its own list of the given points, and writes it as WKT or, through
 * WkbFactory, as WKB.
 */
using System.Globalization;

namespace DorneBex.Gis.Geometry;

/// <summary>
/// An open line of 2D points.
/// </summary>
public class Polyline2D : IGeometry
{
    public Polyline2D(IEnumerable<Point2D> points)
    {
        // Copying into a new list keeps later changes to the caller's collection out of this line.
        // A null sequence gives an empty line.
        Points = points != null ? new List<Point2D>(points) : new List<Point2D>();
    }

    public IList<Point2D> Points { get; }

    public virtual GeometryType GeometryType => GeometryType.Line2D;

    public virtual byte[] ToWkb() => WkbFactory.GetWkbFromLine2D(this);

    /// <summary>
    /// Points (1, 2) and (3, 4) give "LINESTRING (1 2, 3 4)".
    /// </summary>
    public virtual string ToWKt() =>
        "LINESTRING (" + string.Join(", ", Points.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.X} {p.Y}"))) + ")";
}
