namespace DorneBex.Gis.Geometry;

/// <summary>
/// Point-in-polygon test for <see cref="Polygon2D"/>.
/// </summary>
public static class Polygon2DExtensions
{
    /// <summary>
    /// True when the point lies inside the outer ring and outside every hole (even-odd rule over
    /// all rings). Points exactly on an edge may fall either way.
    /// </summary>
    public static bool Contains(this Polygon2D polygon, Point2D point)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        ArgumentNullException.ThrowIfNull(point);
        var inside = false;
        foreach (IList<Point2D> ring in polygon.Rings)
        {
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Point2D a = ring[i];
                Point2D b = ring[j];
                if ((a.Y > point.Y) != (b.Y > point.Y)
                    && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }
        }

        return inside;
    }
}
