/*
 * Extends the 2D point with Z, which enters its geometry type, its WKB and WKT forms, its equality
 * and its hash.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace DorneBex.Gis.Geometry;

/// <summary>
/// A point with a height or third coordinate Z.
/// </summary>
public class Point3D : Point2D
{
    public Point3D()
    {
    }

    public Point3D(double x, double y, double z) : base(x, y)
    {
        Z = z;
    }

    public double Z { get; set; }

    [JsonIgnore]
    public override GeometryType GeometryType => GeometryType.Point3D;

    public override byte[] ToWkb() => WkbFactory.GetWkbFromPoint3D(this);

    /// <summary>
    /// Point (1, 2, 3) gives "POINT Z (1 2 3)".
    /// </summary>
    public override string ToWKt() => string.Create(CultureInfo.InvariantCulture, $"POINT Z ({X} {Y} {Z})");

    /// <summary>
    /// base.Equals already requires a Point2D with equal X and Y. The added test makes a plain
    /// Point2D at the same X and Y unequal to this point.
    /// </summary>
    public override bool Equals(object? obj) => base.Equals(obj) && obj is Point3D other && Z.Equals(other.Z);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}
