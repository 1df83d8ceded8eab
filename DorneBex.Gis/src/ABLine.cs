using System;
using DorneBex.Gis.Geometry;

namespace DorneBex.Gis;

/// <summary>
/// Class ABLine.
/// </summary>
/// <seealso cref="System.IEquatable{DorneBex.Gis.ABLine}" />
public class ABLine : IEquatable<ABLine>
{
    #region Fields

    private ABLineOrientation _orientation;
    private Point2D _pointA = default!;

    private Point2D _pointB = default!;
    #endregion


    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ABLine"/> class.
    /// </summary>
    /// <param name="pointA">The point a.</param>
    /// <param name="pointB">The point b.</param>
    /// <param name="orientation">The orientation.</param>
    public ABLine(Point2D pointA, Point2D pointB, ABLineOrientation orientation)
    {
        PointA = pointA;
        PointB = pointB;
        Orientation = orientation;

        // The property setters already recalculate on each assignment; this last call simply
        // repeats that work once all three values are set.
        Calculate();
    }

    /// <summary>
    /// Every bearing stays 0 until both points are assigned, because Calculate returns zeros while
    /// either point is null.
    /// </summary>
    public ABLine()
    {
    }

    #endregion



    #region Properties

    /// <summary>
    /// Gets the AB line bearing.
    /// </summary>
    /// <value>The AB line bearing.</value>
    public double ABLineBearing { get; private set; }

    /// <summary>
    /// Gets the bottom to top bearing.
    /// </summary>
    /// <value>The bottom to top bearing.</value>
    public double BottomToTopBearing { get; private set; }

    /// <summary>
    /// Gets the left to right bearing.
    /// </summary>
    /// <value>The left to right bearing.</value>
    public double LeftToRightBearing { get; private set; }

    /// <summary>
    /// Gets or sets the orientation.
    /// </summary>
    /// <value>The orientation.</value>
    public ABLineOrientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;

            // Every setter recalculates, so the derived bearings always match the current points
            // and orientation.
            Calculate();
        }
    }

    /// <summary>
    /// Gets or sets the point a.
    /// </summary>
    /// <value>The point a.</value>
    public Point2D PointA
    {
        get => _pointA;
        set
        {
            _pointA = value;

            Calculate();
        }
    }

    /// <summary>
    /// Gets or sets the point b.
    /// </summary>
    /// <value>The point b.</value>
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
    /// Gets the right to left bearing.
    /// </summary>
    /// <value>The right to left bearing.</value>
    public double RightToLeftBearing { get; private set; }

    /// <summary>
    /// Gets the top to bottom bearing.
    /// </summary>
    /// <value>The top to bottom bearing.</value>
    public double TopToBottomBearing { get; private set; }

    #endregion

    public bool Equals(ABLine other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Equality uses orientation and both points only; the bearings are derived from these, so
        // they need no comparison.
        return _orientation == other._orientation && Equals(_pointA, other._pointA) && Equals(_pointB, other._pointB);
    }

    public static bool operator ==(ABLine left, ABLine right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(ABLine left, ABLine right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Determines whether the specified <see cref="object" />, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // An exact type match is required, so a subclass instance never equals an ABLine through
        // this override.
        if (obj.GetType() != typeof(ABLine))
        {
            return false;
        }

        return Equals((ABLine)obj);
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
    /// </returns>
    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = (int)_orientation;
            // 397 is an odd multiplier used to mix the fields; unchecked lets the product wrap
            // instead of throwing on overflow.
            hashCode = (hashCode * 397) ^ (_pointA is not null ? _pointA.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (_pointB is not null ? _pointB.GetHashCode() : 0);
            return hashCode;
        }
    }

    /// <summary>
    /// Moves the b.
    /// </summary>
    /// <param name="pointB">The point b.</param>
    /// <exception cref="ArgumentNullException">pointB</exception>
    public void MoveB(Point3D pointB)
    {
        if (pointB == null)
        {
            throw new ArgumentNullException(nameof(pointB));
        }

        // A Point3D is accepted and assigned to PointB, which is declared as Point2D.
        PointB = pointB;
    }

    /// <summary>
    /// Adjusts the bearing.
    /// </summary>
    /// <param name="bearing">The bearing.</param>
    /// <returns>System.Double.</returns>
    private double AdjustBearing(double bearing)
    {
        // A single add is enough below zero, because the offsets used in Calculate are at most
        // 270, which keeps results above -360. Example: -90 becomes 270.
        if (bearing < 0)
        {
            return 360 + bearing;
        }

        // Exactly 360 is kept rather than wrapped to 0; 450 becomes 90.
        while (bearing > 360)
        {
            bearing -= 360;
        }

        return bearing;
    }

    /// <summary>
    /// Calculates this instance.
    /// </summary>
    private void Calculate()
    {
        // With either point unset, every bearing is reset to 0 rather than left holding values
        // from earlier points.
        if (PointA == null || PointB == null)
        {
            ABLineBearing = 0;
            BottomToTopBearing = 0;
            LeftToRightBearing = 0;
            TopToBottomBearing = 0;
            RightToLeftBearing = 0;
            return;
        }

        // The four direction bearings are offsets from ABLineBearing, so it must be computed
        // first.
        ABLineBearing = GeoMath.GetBearing(PointA, PointB);
        BottomToTopBearing = AdjustBearing(GetBottomToTopBearing());
        LeftToRightBearing = AdjustBearing(GetLeftToRightBearing());
        TopToBottomBearing = AdjustBearing(GetTopToBottomBearing());
        RightToLeftBearing = AdjustBearing(GetRightToLeftBearing());
    }

    /// <summary>
    /// Gets the bottom to top bearing.
    /// </summary>
    /// <returns>System.Double.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    private double GetBottomToTopBearing()
    {
        // Each case rotates the A-to-B bearing onto the field's bottom-to-top axis. Example: for
        // BottomLeftToBottomRight with AB at 90, the result is 0.
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing - 90;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing - 180;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing - 90;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing - 270;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing - 180;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing - 270;

            default:
                // An orientation outside the listed eight throws, and this propagates out of every
                // setter that calls Calculate.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Gets the left to right bearing.
    /// </summary>
    /// <returns>System.Double.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    private double GetLeftToRightBearing()
    {
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing + 90;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing - 90;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing - 180;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing - 90;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing + 90;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing - 180;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Gets the right to left bearing.
    /// </summary>
    /// <returns>System.Double.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    private double GetRightToLeftBearing()
    {
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing + 270;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing + 180;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing + 90;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing + 180;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing + 90;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing + 270;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Gets the top to bottom bearing.
    /// </summary>
    /// <returns>System.Double.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    private double GetTopToBottomBearing()
    {
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing + 180;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing + 90;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing + 90;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing - 90;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing + 180;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing - 90;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
