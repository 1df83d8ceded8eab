/*
 * Holds a latitude and longitude pair that is normalized on construction and on every assignment,
 * so equal positions compare, test equal and hash alike. Latitude is folded into -90 to 90, with
 * longitude shifted by 180 when latitude crosses a pole. Longitude is then wrapped into the range
 * above -180 up to 180. Coordinates sort by longitude first and latitude second.
 */
using System;
using System.Text;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Geometry.Geodesy;

namespace DorneBex.Gis.Geometry.Geodesy;

/**
     * This class represents a set of Global Coordinates. Latitude and Longitude
     * stored in an immutable container
     */
[Serializable]
public struct GlobalCoordinates: IComparable<GlobalCoordinates>
{
    #region Private data members
    private Angle mLatitude;
    private Angle mLongitude;

    #endregion

    #region Constructor

    /**
         * Create a global positioning structure
         *
         * @param latitude a north-south angle
         * @param longitude a east-west angle
         */
    public GlobalCoordinates(Angle latitude, Angle longitude)
        : this()
    {
        mLatitude = latitude;
        mLongitude = longitude;

        Canonicalize();
    }
    #endregion

    #region Public properties

    /// <summary>
    /// Gets the global latitude
    /// </summary>
    public Angle Latitude
    {
        get { return mLatitude; }
        set
        {
            mLatitude = value;
            Canonicalize();
        }
    }

    /// <summary>
    /// Gets the global longitude
    /// </summary>
    public Angle Longitude
    {
        get { return mLongitude; }
        set
        {
            mLongitude = value;
            Canonicalize();
        }
    }
    #endregion

    #region IComparable<GlobalCoordinates> Members

    public int CompareTo(GlobalCoordinates other)
    {
        if (mLongitude < other.mLongitude)
        {
            return -1;
        }

        if (mLongitude > other.mLongitude)
        {
            return 1;
        }

        if (mLatitude < other.mLatitude)
        {
            return -1;
        }

        if (mLatitude > other.mLatitude)
        {
            return 1;
        }

        return 0;
    }
    #endregion

    #region Public methods

    #region Private members

    /// <summary>
    /// Worked example: latitude 100 and longitude 10 give 280, then 100 after the shift, which
    /// exceeds 90. Latitude becomes 80 and longitude 190, which wraps to -170. A longitude of -180
    /// wraps to 0, is lifted to 360 and comes out as 180, so -180 itself never remains.
    /// </summary>
    private void Canonicalize()
    {
        double lat = mLatitude.Degrees;
        double lon = mLongitude.Degrees;

        // The C# remainder keeps the sign of the dividend, so a negative result is lifted by 360
        // to land in the 0 to 360 range.
        lat = ((lat + 180.0) % 360.0);

        if (lat < 0.0)
        {
            lat += 360.0;
        }

        lat = lat - 180.0;

        if (lat > 90.0)
        {
            lat = 180.0 - lat;
            lon += 180.0;
        }

        else if (lat < -90.0)
        {
            lat = -180.0 - lat;
            lon += 180.0;
        }

        lon = ((lon + 180.0) % 360.0);

        if (lon <= 0.0)
        {
            lon += 360.0;
        }

        lon = lon - 180.0;

        mLatitude = new Angle(lat);
        mLongitude = new Angle(lon);
    }
    #endregion

    public override int GetHashCode()
    {
        return mLongitude.GetHashCode()*(mLatitude.GetHashCode() + 1021)*1000033;
    }

    public override bool Equals(object obj)
    {
        if (!(obj is GlobalCoordinates))
        {
            return false;
        }

        GlobalCoordinates rhs = (GlobalCoordinates) obj;
        return (mLongitude == rhs.mLongitude) && (mLatitude == rhs.mLatitude);
    }

    /// <summary>
    /// Renders a string representation of this object.
    /// </summary>
    /// <returns>a String representation of this object</returns>
    public override string ToString()
    {
        // Writes each angle's absolute value followed by a hemisphere letter, with zero counting
        // as north or east, and ends each part with a semicolon.
        StringBuilder result = new StringBuilder();
        result.Append(mLatitude.Abs());
        result.Append(mLatitude >= Angle.Zero ? 'N' : 'S');
        result.Append(';');
        result.Append(mLongitude.Abs());
        result.Append(mLongitude >= Angle.Zero ? 'E' : 'W');
        result.Append(';');
        return result.ToString();
    }
    #endregion
}
