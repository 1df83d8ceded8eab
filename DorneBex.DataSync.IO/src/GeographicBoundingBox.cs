/*
 * Represents a latitude/longitude rectangle as a record over GeographicExtent, adding corner
 * points, width and height, parsing from text, range checks and containment tests. Both Contains
 * overloads for points and boxes reduce to the coordinate overload, which compares x with
 * West/East and y with South/North. Center uses a longitude midpoint that also handles boxes whose
 * West exceeds East. ToString and PrintMembers extend the record's generated text with these
 * derived values.
 */
using DorneBex.Gis.Geometry;
using System;
using System.Text;

namespace DorneBex.DataSync.IO;

public record GeographicBoundingBox(double South, double West, double North, double East) : GeographicExtent(South, West, North, East)
{

    public GeographicBoundingBox()
        : this(0, 0, 0, 0)
    {
    }

    public GeographicBoundingBox(GeographicExtent extent)
    : this(extent.South, extent.West, extent.North, extent.East)
    {
    }

    public Point2D NorthEast => new(East, North);
    public Point2D SouthWest => new(West, South);

    public double Width => East - West;
    public double Height => North - South;

    public static GeographicBoundingBox Parse(string s)
    {
        // Values map by position to South, West, North, East, so "10,20,30,40" gives South 10,
        // West 20, North 30, East 40; invariant culture keeps the decimal point fixed whatever the
        // locale, and no range check is made here.
        var values = s.Split(',');
        if (values.Length != 4)
            throw new FormatException("BoundingBox string must be a comma-separated list of four double values.");

        return new GeographicBoundingBox(
            double.Parse(values[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(values[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(values[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(values[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
        );
    }
    /// <summary>
    /// All bounds are inclusive, and a box with West greater than East fails here even though
    /// Center accepts that case.
    /// </summary>
    public static bool AreValidCoordinates(double south, double west, double north, double east)
    {
        bool validLat = north >= -90 && north <= 90 &&
                            south >= -90 && south <= 90 &&
                            north >= south;

        bool validLon = east >= -180 && east <= 180 &&
                           west >= -180 && west <= 180 &&
                           east >= west;

        return validLat && validLon;
    }

    public bool Contains(Point2D point)
    {
        if (point == null)
            return false;

        var x = point.X;
        var y = point.Y;

        return Contains(x, y);
    }

    public bool Contains(double x, double y)
    {
        // Ensure longitude (x) is within bounds
        if (x > East)
            return false;
        // Edges count as inside; the comparisons never wrap, so a box with West greater than East
        // contains no point at all.
        if (x < West)
            return false;

        // Ensure latitude (y) is within bounds
        if (y > North)
            return false;
        if (y < South)
            return false;

        return true;

    }
    public bool Contains(GeographicBoundingBox box)
    {
        if (box == null)
            return false;

        // Testing only the south-west and north-east corners suffices because both boxes are
        // axis-aligned rectangles.
        return Contains(box.West, box.South)
            && Contains(box.East, box.North);

    }
    public Point2D Center
    {
        get
        {
            // Calculate the center by averaging South and North (latitude)
            double centerLatitude = (South + North) / 2;

            // Calculate the center by averaging West and East (longitude),
            // adjusting for the case where the anti-meridian is crossed
            double centerLongitude = CalculateMidpointLongitude(West, East);

            return new Point2D(centerLongitude, centerLatitude);
        }
    }
    private double CalculateMidpointLongitude(double west, double east)
    {
        if (west <= east)
        {
            return (west + east) / 2;
        }

        // Handle crossing the 180/-180 degree longitude boundary
        double result = (west + east + 360) / 2;
        return result > 180 ? result - 360 : result;
    }

    public GeographicExtent ToExtent()
    {
        return new GeographicExtent(South, West, North, East);
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("GeographicBoundingBox");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is added only when the base record printed something, so the text never
        // starts with a stray comma.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("NorthEast = ");
        builder.Append(NorthEast);
        builder.Append(", SouthWest = ");
        builder.Append(SouthWest);

        builder.Append(", Width = ");
        builder.Append(Width.ToString());
        builder.Append(", Height = ");
        builder.Append(Height.ToString());
        builder.Append(", Center = ");
        builder.Append(Center);

        return true;
    }

    /// <summary>
    /// Width, Height, corners and Center are all derived from the four edges, so equality and
    /// hashing are left to GeographicExtent.
    /// </summary>
    public override int GetHashCode()
        => base.GetHashCode();

    public virtual bool Equals(GeographicBoundingBox? other)
        => ReferenceEquals(this, other) || base.Equals(other);

    /// <summary>
    /// Used by `with` expressions to copy the edges through the base record.
    /// </summary>
    protected GeographicBoundingBox(GeographicBoundingBox original)
        : base(original)
    {
    }

    public void Deconstruct(out double South, out double West, out double North, out double East)
    {
        South = this.South;
        West = this.West;
        North = this.North;
        East = this.East;
    }
}
