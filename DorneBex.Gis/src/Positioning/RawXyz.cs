#nullable enable

using DorneBex.Gis.Geometry;

namespace DorneBex.Gis.Positioning;

/// <summary>
/// Represents a set of coordinates in an xyz coordinate space, with no
/// relation to any known coordinate system, projection, or Datum.
/// </summary>
/// <param name="RawX">The X value.</param>
/// <param name="RawY">The Y value.</param>
/// <param name="RawZ">The Z value.</param>
public sealed record RawXyz(double RawX, double RawY, double RawZ)
{
    public static implicit operator RawXyz((double, double, double) value)
    {
        return new RawXyz(value.Item1, value.Item2, value.Item3);
    }

    public static implicit operator (double, double, double)(RawXyz raw)
    {
        return (raw.RawX, raw.RawY, raw.RawZ);
    }

    /// <summary>
    /// Converting to Point3D keeps all three raw values, so Z becomes the point's Z unchanged.
    /// </summary>
    public static implicit operator Point3D(RawXyz raw)
    {
        return new Point3D(raw.RawX, raw.RawY, raw.RawZ);
    }

    /// <summary>
    /// Explicit because a GnssPosition with ellipsoidal height loses its own Z, so the round trip
    /// is not exact.
    /// </summary>
    public static explicit operator RawXyz(Point3D point)
    {
        return Point3DToRawXyz(point);
    }

    private static RawXyz Point3DToRawXyz(Point3D point)
    {
        // For a GnssPosition with a known ellipsoidal height, that height is used as the raw Z value.
        if (point is GnssPosition gpos && gpos.EllipsoidalHeight is not null)
        {
            // X and Y are kept and only Z is replaced; when EllipsoidalHeight is null the plain Z
            // is used below.
            return new RawXyz(gpos.X, gpos.Y, gpos.EllipsoidalHeight.Value);
        }

        return new RawXyz(point.X, point.Y, point.Z);
    }

    public Point3D ToPoint3D() => this;    
}
