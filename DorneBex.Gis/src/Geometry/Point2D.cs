using System.Globalization;
using DorneBex.Gis.Units;
using Newtonsoft.Json;

namespace DorneBex.Gis.Geometry;

/// <summary>
/// A planar or geographic point: X is the easting or longitude, Y the northing or latitude.
/// Two points are equal when their coordinates are.
/// </summary>
public class Point2D : IGeometry
{
    public Point2D()
    {
    }

    public Point2D(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }

    public double Y { get; set; }

    [JsonIgnore]
    public virtual GeometryType GeometryType => GeometryType.Point2D;

    /// <summary>
    /// The geodesic distance to <paramref name="other"/>, both taken as longitude/latitude degrees.
    /// </summary>
    public GeoDistance DistanceTo(Point2D other) => GeoMath.GetDistance(this, other);

    public virtual byte[] ToWkb() => WkbFactory.GetWkbFromPoint2D(this);

    public virtual string ToWKt() => string.Create(CultureInfo.InvariantCulture, $"POINT ({X} {Y})");

    public override bool Equals(object? obj) => obj is Point2D other && X.Equals(other.X) && Y.Equals(other.Y);

    public override int GetHashCode() => HashCode.Combine(X, Y);
}
