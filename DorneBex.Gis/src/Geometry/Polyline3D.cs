/*
 * Stores a 3D line string as an ordered point list and derives its length, its well-known binary
 * form via WkbFactory and its well-known text form.
 */
using DorneBex.Gis.Units;

namespace DorneBex.Gis.Geometry;

public class Polyline3D : IGeometry {
    public Polyline3D(IEnumerable<Point3D> points)
    {
        // Copies the input, so later edits to the source sequence don't change this line; null
        // gives an empty line.
        Points = points != null ? new List<Point3D> (points) : new List<Point3D> ();
    }

    public GeoDistance Length {
        get
        {
            double distanceMeters = 0;
            if (Points.Count > 1)
            {
                // Walks adjacent pairs from the end: with three points it adds the distances for
                // pairs (2,1) and then (1,0); fewer than two points sums to zero.
                for (int i = Points.Count - 1, k = Points.Count - 2; k >= 0; i = k--)
                {
                    distanceMeters += Points[i].DistanceTo(Points[k]).Meters;
                }
            }

            return new GeoDistance(distanceMeters);
        }
    }

    public IList<Point3D> Points {
        get;
    }

    public virtual GeometryType GeometryType => GeometryType.Line3D;

    public virtual byte[] ToWkb()
    {
        return WkbFactory.GetWkbFromLine3D(this);
    }

    public virtual string ToWKt()
    {
        // The invariant culture keeps the decimal separator as '.' whatever the current locale.
        return "LINESTRING Z (" + string.Join(", ", Points.Select(p => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{p.X} {p.Y} {p.Z}"))) + ")";
    }
}
