/*
 * Holds an axis-aligned box in south, west, north, east order, with west and east as X and south
 * and north as Y, and offers parsing, corner and size accessors, and inclusive containment and
 * overlap tests.
 */
using System;

namespace DorneBex.DataSync.Model;

public record BoundingBox(double South, double West, double North, double East)
{
    public (double X, double Y) TopRight => (East, North);
    public (double X, double Y) NorthEast => (North, East);

    public (double X, double Y) BottomLeft => (West, South);
    public (double X, double Y) SouthWest => (South, West);

    public double MinX => West;
    public double MinY => South;
    public double MaxX => East;
    public double MaxY => North;

    public double Width => East - West;
    public double Height => North - South;

    /// <summary>
    /// For West 2, East 6, South 0 and North 4 the center is (4, 2).
    /// </summary>
    public (double X, double Y) Center => (West + (Width / 2), South + (Height / 2));

    public static BoundingBox Parse(string s)
    {
        // Accepts optional surrounding brackets; "[1, 2, 3, 4]" gives South 1, West 2, North 3,
        // East 4, with the spaces allowed by NumberStyles.Float and a culture-independent decimal
        // point.
        var parts = s.Trim().Trim('[').Trim(']').Split(',');
        if (parts.Length != 4) throw new FormatException("BoundingBox string must be a comma-separated list of four double values.");
        
        return new BoundingBox(
            double.Parse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture));
    }

    public bool Contains(double x, double y)
    {
        if (x > East) return false;
        if (x < West) return false;
        if (y > North) return false;
        if (y < South) return false;
        return true;
    }

    public bool Contains(BoundingBox box)
    {
        // Checking only the south-west and north-east corners suffices because both boxes are
        // axis-aligned.
        return Contains(box.West, box.South) && Contains(box.East, box.North);
    }

    public static bool Intersects(BoundingBox lhs, BoundingBox rhs)
    {
        // Uses strict comparisons, so boxes that only share an edge still count as intersecting.
        var noIntersection =
            lhs.East < rhs.West ||
            rhs.East < lhs.West ||

            lhs.South > rhs.North ||
            rhs.South > lhs.North;

        return noIntersection == false;
    }
}
