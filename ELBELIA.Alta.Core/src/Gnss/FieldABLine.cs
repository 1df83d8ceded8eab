/*
 * Holds the two end points of a line, an orientation naming the field corner it starts from and
 * the one it runs toward, and the line's place in the plot grid. From these it keeps five
 * bearings. Setting PointA, PointB or Orientation reruns Calculate. Calculate takes the A-to-B
 * bearing from GeoMath and adds a multiple of 90 degrees, chosen by the orientation, to get the
 * bearings for crossing the field bottom-to-top, left-to-right, top-to-bottom and right-to-left.
 * Equality covers the points, the orientation and the grid numbers, but not the derived bearings.
 */
using DorneBex.Gis;
using DorneBex.Gis.Geometry;
using System.ComponentModel;

namespace ELBELIA.Alta.Gnss;

public class FieldABLine : IEquatable<FieldABLine>
{
    private ABLineOrientation _orientation;
    private Point2D _pointA;
    private Point2D _pointB;

    /// <summary>
    /// Grid numbers below 1 are raised to 1, so range 0 or -3 becomes 1. The PointA setter finds
    /// PointB still null and zeroes the bearings, and the final Calculate recomputes once every
    /// input is in place.
    /// </summary>
    public FieldABLine(Point2D pointA, Point2D pointB, ABLineOrientation orientation, int range, int row, int rangesDeep, int rowsWide)
    {
        PointA = pointA;
        PointB = pointB;
        Orientation = orientation;
        Row = Math.Max(row, 1);
        Range = Math.Max(range, 1);
        RangesDeep = Math.Max(rangesDeep, 1);
        RowsWide = Math.Max(rowsWide, 1);
        Calculate();
    }

    public FieldABLine(Point2D pointA, Point2D pointB, ABLineOrientation orientation, int rangesDeep, int rowsWide) : this(pointA, pointB, orientation, 1, 1, rangesDeep, rowsWide)
    { }

    /// <summary>
    /// Leaves both points null and every grid number at 0, skipping the clamping to 1. The bearings
    /// stay 0 until both points are set.
    /// </summary>
    public FieldABLine()
    { }

    public double ABLineBearing { get; private set; }
    public double BottomToTopBearing { get; private set; }
    public double LeftToRightBearing { get; private set; }

    public ABLineOrientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            Calculate();
        }
    }

    public Point2D PointA
    {
        get => _pointA;
        set
        {
            _pointA = value;
            Calculate();
        }
    }

    public Point2D PointB
    {
        get => _pointB;
        set
        {
            _pointB = value;
            Calculate();
        }
    }

    /// <summary>
    /// DefaultValue is only metadata for serializers and designers and does not initialise the
    /// property.
    /// </summary>
    [DefaultValue(1)]
    public int Range { get; set; }

    /// <summary>
    /// This setter is not clamped, and neither are the setters of Row, Range and RowsWide; only the
    /// constructors force values up to 1.
    /// </summary>
    public int RangesDeep { get; set; }
    public double RightToLeftBearing { get; private set; }

    [DefaultValue(1)]
    public int Row { get; set; }

    public int RowsWide { get; set; }
    public double TopToBottomBearing { get; private set; }

    /// <summary>
    /// Points are compared by coordinates through null-conditional access, so two lines that both
    /// have null points can still compare equal.
    /// </summary>
    public bool Equals(FieldABLine other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return _orientation == other._orientation
               && Equals(_pointA?.X, other._pointA?.X)
               && Equals(_pointA?.Y, other._pointA?.Y)
               && Equals(_pointB?.X, other._pointB?.X)
               && Equals(_pointB?.Y, other._pointB?.Y)
               && Equals(Row, other.Row)
               && Equals(Range, other.Range)
               && Equals(RangesDeep, other.RangesDeep)
               && Equals(RowsWide, other.RowsWide);
    }

    public static bool operator ==(FieldABLine left, FieldABLine right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(FieldABLine left, FieldABLine right)
    {
        return !Equals(left, right);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // An exact type match is required, so an instance of a derived class never equals a
        // FieldABLine here.
        if (obj.GetType() != typeof(FieldABLine))
        {
            return false;
        }

        return Equals((FieldABLine)obj);
    }

    /// <summary>
    /// Mixes only the orientation and the two points with the multiply-by-397 and XOR pattern; the
    /// grid numbers take no part.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = (int)_orientation;
        hashCode = (hashCode * 397) ^ (_pointA != null ? _pointA.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ (_pointB != null ? _pointB.GetHashCode() : 0);
        return hashCode;
    }

    /// <summary>
    /// Goes through the PointB setter, so the bearings are recomputed, and rejects null before
    /// assigning.
    /// </summary>
    public void MoveB(Point3D pointB)
    {
        if (pointB is null)
        {
            throw new ArgumentNullException(nameof(pointB));
        }

        PointB = pointB;
    }

    /// <summary>
    /// A negative value gets a single 360 added, so -60 becomes 300. Anything above 360 drops by
    /// 360 until it no longer is, so 450 becomes 90. Exactly 360 is kept.
    /// </summary>
    private double AdjustBearing(double bearing)
    {
        if (bearing < 0)
        {
            return 360.0 + bearing;
        }

        while (bearing > 360)
        {
            bearing -= 360.0;
        }

        return bearing;
    }

    private void Calculate()
    {
        // With either point missing, every bearing is reset to 0 and the orientation is never
        // switched on.
        if (PointA is null || PointB is null)
        {
            ABLineBearing = 0.0;
            BottomToTopBearing = 0.0;
            LeftToRightBearing = 0.0;
            TopToBottomBearing = 0.0;
            RightToLeftBearing = 0.0;
            return;
        }

        // ABLineBearing must be set first, because each of the four helpers reads it.
        ABLineBearing = GeoMath.GetBearing(PointA, PointB);
        BottomToTopBearing = AdjustBearing(GetBottomToTopBearing());
        LeftToRightBearing = AdjustBearing(GetLeftToRightBearing());
        TopToBottomBearing = AdjustBearing(GetTopToBottomBearing());
        RightToLeftBearing = AdjustBearing(GetRightToLeftBearing());
    }

    private double GetBottomToTopBearing()
    {
        // A line up a side edge already points bottom to top, while a line along the bottom edge
        // going left to right must turn back 90 degrees. For example, BottomLeftToBottomRight with
        // AB at 10 gives -80, which AdjustBearing turns into 280. An orientation that is not
        // listed throws.
        return Orientation switch
        {
            ABLineOrientation.BottomLeftToTopLeft => ABLineBearing,
            ABLineOrientation.BottomLeftToBottomRight => ABLineBearing - 90,
            ABLineOrientation.TopLeftToBottomLeft => ABLineBearing - 180,
            ABLineOrientation.TopLeftToTopRight => ABLineBearing - 90,
            ABLineOrientation.TopRightToTopLeft => ABLineBearing - 270,
            ABLineOrientation.TopRightToBottomRight => ABLineBearing - 180,
            ABLineOrientation.BottomRightToTopRight => ABLineBearing,
            ABLineOrientation.BottomRightToBottomLeft => ABLineBearing - 270,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private double GetLeftToRightBearing()
    {
        // For BottomLeftToTopLeft with AB at 350, this gives 440, which AdjustBearing reduces to
        // 80.
        return Orientation switch
        {
            ABLineOrientation.BottomLeftToTopLeft => ABLineBearing + 90,
            ABLineOrientation.BottomLeftToBottomRight => ABLineBearing,
            ABLineOrientation.TopLeftToBottomLeft => ABLineBearing - 90,
            ABLineOrientation.TopLeftToTopRight => ABLineBearing,
            ABLineOrientation.TopRightToTopLeft => ABLineBearing - 180,
            ABLineOrientation.TopRightToBottomRight => ABLineBearing - 90,
            ABLineOrientation.BottomRightToTopRight => ABLineBearing + 90,
            ABLineOrientation.BottomRightToBottomLeft => ABLineBearing - 180,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private double GetRightToLeftBearing()
    {
        // For every orientation this is 180 degrees from the left-to-right offset before
        // normalising.
        return Orientation switch
        {
            ABLineOrientation.BottomLeftToTopLeft => ABLineBearing + 270,
            ABLineOrientation.BottomLeftToBottomRight => ABLineBearing + 180,
            ABLineOrientation.TopLeftToBottomLeft => ABLineBearing + 90,
            ABLineOrientation.TopLeftToTopRight => ABLineBearing + 180,
            ABLineOrientation.TopRightToTopLeft => ABLineBearing,
            ABLineOrientation.TopRightToBottomRight => ABLineBearing + 90,
            ABLineOrientation.BottomRightToTopRight => ABLineBearing + 270,
            ABLineOrientation.BottomRightToBottomLeft => ABLineBearing,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private double GetTopToBottomBearing()
    {
        // For every orientation this is 180 degrees from the bottom-to-top offset.
        // TopLeftToBottomLeft uses AB itself because that line already runs downward.
        return Orientation switch
        {
            ABLineOrientation.BottomLeftToTopLeft => ABLineBearing + 180,
            ABLineOrientation.BottomLeftToBottomRight => ABLineBearing + 90,
            ABLineOrientation.TopLeftToBottomLeft => ABLineBearing,
            ABLineOrientation.TopLeftToTopRight => ABLineBearing + 90,
            ABLineOrientation.TopRightToTopLeft => ABLineBearing - 90,
            ABLineOrientation.TopRightToBottomRight => ABLineBearing,
            ABLineOrientation.BottomRightToTopRight => ABLineBearing + 180,
            ABLineOrientation.BottomRightToBottomLeft => ABLineBearing - 90,
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
