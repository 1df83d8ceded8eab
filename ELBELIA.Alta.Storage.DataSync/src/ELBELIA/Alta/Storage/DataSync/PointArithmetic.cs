using DorneBex.Gis.Geometry;

namespace ELBELIA.Alta.Storage.DataSync;

/// <summary>
/// Sums and differences of points taken as vectors, and the widening of a 2D point to 3D, that the
/// conversions between field regions and grids use.
/// </summary>
internal static class PointArithmetic
{
    extension(Point2D)
    {
        public static Point2D operator +(Point2D left, Point2D right) => new(left.X + right.X, left.Y + right.Y);

        public static Point2D operator -(Point2D left, Point2D right) => new(left.X - right.X, left.Y - right.Y);
    }

    extension(Point3D)
    {
        public static Point3D operator +(Point3D left, Point3D right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    }

    /// <summary>
    /// A 3D point is returned as it is; a 2D point gets a Z of 0.
    /// </summary>
    public static Point3D ToPoint3D(this Point2D point) => point as Point3D ?? new Point3D(point.X, point.Y, 0);
}
