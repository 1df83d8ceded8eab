namespace DorneBex.Gis.Geometry;

/// <summary>
/// A line segment in a plane.
/// </summary>
public class CartesianLine(Point2D start, Point2D end)
{
    public Point2D Start { get; } = start;

    public Point2D End { get; } = end;

    /// <summary>
    /// The direction from <see cref="Start"/> to <see cref="End"/>, in degrees counter-clockwise from
    /// the positive X axis, in (-180, 180].
    /// </summary>
    public double AngleInDegrees => Math.Atan2(End.Y - Start.Y, End.X - Start.X) * 180.0 / Math.PI;
}
