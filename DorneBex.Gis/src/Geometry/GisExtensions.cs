/*
 * Extension methods for points whose Y is used as latitude and X as longitude in degrees. They
 * estimate a polygon's area and perimeter on a sphere, group geometry types into point, line and
 * polygon families, and format positions, speeds, lengths and elevations in the chosen unit
 * system. They also convert GNSS positions into NetTopologySuite points, line strings and
 * polygons. The polygon helpers append the first point when the ring is open. Most display helpers
 * return null when there is no usable value, and ToDisplayString then leaves out the elevation
 * line.
 */
using System.Globalization;
using System.Text;
using DorneBex.Core.Units;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Units;
using NetTopologySuite.Geometries;

namespace DorneBex.Gis.Geometry;

public static class GisExtensions
{
    #region Polygon Approximations

    /// <summary>
    /// The ring is closed here so the perimeter includes the closing edge: four square corners
    /// become five points and four edges. The area method would close the ring itself, but the
    /// distance sum would not. An empty list gives an area of zero and a default distance.
    /// </summary>
    public static (Area, GeoDistance) ComputeApproximatePolygonGeometry<T>( this IReadOnlyList<T> points )
        where T : Point2D
    {
        IReadOnlyList<Point2D> coordinates;
        // Open or closed is decided with Point2D's != operator, so its equality rules decide
        // whether the first point is appended.
        if ( points.Count > 0 && points[ 0 ] != points.Last() )
        {
            coordinates = points.Append( points[ 0 ] ).ToArray();
        }
        else
        {
            coordinates = points;
        }

        var area = coordinates.ComputeApproximatePolygonArea();
        var distance = coordinates.ComputeApproximateDistance();
        return ( area, distance );
    }

    /// <summary>
    /// Adds the distance between each pair of consecutive points in list order, so the path is not
    /// closed. With fewer than two points the default-constructed GeoDistance is returned.
    /// </summary>
    public static GeoDistance ComputeApproximateDistance( this IReadOnlyList<Point2D> value )
    {
        var size = new GeoDistance();
        for ( var i = 1; i < value.Count; i++ )
        {
            size += value[ i - 1 ].DistanceTo( value[ i ] );
        }

        return size;
    }

    /// <summary>
    /// Returns zero for fewer than three points. Otherwise it closes the ring and sums, for each
    /// edge, the longitude change in radians times (2 + sin lat1 + sin lat2). The sum is scaled by
    /// half the squared radius of 6378137, and the absolute value removes the winding sign.
    /// </summary>
    public static Area ComputeApproximatePolygonArea( this IReadOnlyList<Point2D> coordinates )
    {
        var area = 0.0;
        if ( coordinates.Count > 2 )
        {
            if ( coordinates.First() != coordinates.Last() )
            {
                coordinates = coordinates.Append( coordinates.First() ).ToArray();
            }

            for ( var i = 0; i < coordinates.Count - 1; i++ )
            {
                var p1 = coordinates[ i ];
                var p2 = coordinates[ i + 1 ];
                // Worked case: the 1°×1° cell (0,0),(1,0),(1,1),(0,1) sums to 0.034907 − 0.035516
                // ≈ −0.000609. Scaled by 6378137²/2 that is about −1.24e10, and 1.24e10 after
                // Math.Abs. Edges of constant longitude add nothing.
                area += ( ( p2.X - p1.X ).ToRadians() ) * ( 2.0 + Math.Sin( p1.Y.ToRadians() ) + Math.Sin( p2.Y.ToRadians() ) );
            }

            area = area * 6378137.0 * 6378137.0 / 2.0;
        }

        return new Area( Math.Abs( area ) );
    }

    #endregion

    #region Geometry

    public static bool IsLine( this GeometryType geometryType )
    {
        return geometryType is GeometryType.Line3D or GeometryType.Line2D;
    }

    public static bool IsPoint( this GeometryType geometryType )
    {
        return geometryType is GeometryType.Point2D or GeometryType.Point3D;
    }

    public static bool IsPolygon( this GeometryType geometryType )
    {
        return geometryType is GeometryType.Polygon2D or GeometryType.Polygon3D;
    }

    /// <summary>
    /// True when both types are in the same family, whatever their dimension; for example Line2D
    /// and Line3D match. A geometryType outside the three families throws, while an unknown
    /// otherType only gives false.
    /// </summary>
    public static bool IsSame( this GeometryType geometryType, GeometryType otherType )
    {
        switch ( geometryType )
        {
            case GeometryType.Point2D or GeometryType.Point3D:
                if ( IsPoint( otherType ) )
                {
                    return true;
                }

                break;
            case GeometryType.Line2D or GeometryType.Line3D:
                if ( IsLine( otherType ) )
                {
                    return true;
                }

                break;
            case GeometryType.Polygon2D or GeometryType.Polygon3D:
                if ( IsPolygon( otherType ) )
                {
                    return true;
                }

                break;
            default:
                throw new ArgumentOutOfRangeException( nameof( geometryType ), geometryType, null );
        }

        return false;
    }

    #endregion

    #region Positioning

    /// <summary>
    /// Returns null when there is no accuracy data or no horizontal error estimate. Otherwise
    /// GeoDistance formats the value in the requested unit system.
    /// </summary>
    public static string? ToAccuracyDisplayString( this GnssPosition position, UnitSystem displayUnits )
    {
        if ( position.Accuracy?.EstimatedHorizontalError is null )
        {
            return null;
        }

        return new GeoDistance( position.Accuracy.EstimatedHorizontalError.Value ).ToString( displayUnits );
    }

    /// <summary>
    /// A GnssPosition formats itself with the format string. Other points put latitude first and
    /// then longitude, with a comma between them for decimal degrees and a line break for every
    /// other format.
    /// </summary>
    public static string ToLatLongDisplayString<T>( this T position, GeographicPositionFormat positionFormat )
        where T : Point2D
    {
        if ( position is GnssPosition gps )
        {
            return gps.ToString( PositionFormats.ToPositionFormatString( positionFormat ) );
        }

        var spacer = positionFormat == GeographicPositionFormat.DecimalDegrees ? ", " : Environment.NewLine;
        return position.ToLatitudeDisplayString( positionFormat ) + spacer + position.ToLongitudeDisplayString( positionFormat );
    }

    /// <summary>
    /// The elevation goes on its own line only when ToElevationDisplayString gives a value, so 2D
    /// points and zero or NaN elevations show latitude and longitude alone.
    /// </summary>
    public static string ToDisplayString<T>( this T position, GeographicPositionFormat positionFormat, UnitSystem units )
        where T : Point2D
    {
        var elevationString = position.ToElevationDisplayString( units );
        string result;
        if ( elevationString is null )
        {
            var latLonString = position.ToLatLongDisplayString( positionFormat );
            if ( latLonString is null )
            {
                return "";
            }

            result = latLonString;
        }
        else
        {
            result = position.ToLatLongDisplayString( positionFormat ) + Environment.NewLine + elevationString;
        }

        return result;
    }

    /// <summary>
    /// The Imperial system shows feet per second with up to two decimals; every other system shows
    /// meters per second with up to three. Trailing zeros are dropped, so 1.5 m/s shows as "1.5".
    /// </summary>
    public static string? ToSpeedDisplayString<T>( this T position, UnitSystem units, bool includeUnits, Func<T, Speed?> accessor )
        where T : Point2D
    {
        Speed? val = accessor( position );
        if ( val is null )
        {
            return null;
        }

        var s = val.Value;
        var unit = units.GetSpeedUnit();
        var value = units == UnitSystem.Imperial ? s.FeetPerSecond : s.MetersPerSecond;
        if ( includeUnits )
        {
            return units != UnitSystem.Imperial
                ? $"{value:0.###} {unit.ToShortString()}"
                : $"{value:0.##} {unit.ToShortString()}";
        }

        return units != UnitSystem.Imperial
            ? $"{value:0.###}"
            : $"{value:0.##}";
    }

    public static string? ToSpeedDisplayString<T>( this T position, UnitSystem units, bool includeUnits, Func<T, double?> accessor )
        where T : Point2D
    {
        double? val = accessor( position );
        // The double.NaN pattern matches NaN, unlike an == comparison, so NaN counts as missing
        // just like null.
        if ( val is null or double.NaN )
        {
            return null;
        }

        var unit = units.GetSpeedUnit();
        // The raw value is wrapped in Speed, and the format then follows the same Imperial and
        // metric rules as the Speed overload.
        var s = new Speed( val );
        var value = units == UnitSystem.Imperial ? s.FeetPerSecond : s.MetersPerSecond;
        if ( includeUnits )
        {
            return units != UnitSystem.Imperial
                ? $"{value:0.###} {unit.ToShortString()}"
                : $"{value:0.##} {unit.ToShortString()}";
        }

        return units != UnitSystem.Imperial
            ? $"{value:0.###}"
            : $"{value:0.##}";
    }

    /// <summary>
    /// The accessor's value is taken as meters and converted into the unit system's length unit
    /// before formatting.
    /// </summary>
    public static string? ToLengthDisplayString<T>( this T position, UnitSystem units, bool includeUnits, Func<T, double?> accessor )
        where T : Point2D
    {
        double? val = accessor( position );
        if ( val is null or double.NaN )
        {
            return null;
        }

        var unit = units.GetLengthUnit();
        var value = UnitConverter.ConvertValue( val.Value, Unit.Meter, unit );
        if ( includeUnits )
        {
            return units != UnitSystem.Imperial
                ? $"{value:0.###} {unit.ToShortString()}"
                : $"{value:0.##} {unit.ToShortString()}";
        }

        return units != UnitSystem.Imperial
            ? $"{value:0.###}"
            : $"{value:0.##}";
    }

    /// <summary>
    /// Same as the nullable overload, but here only NaN means missing.
    /// </summary>
    public static string? ToLengthDisplayString<T>( this T position, UnitSystem units, bool includeUnits, Func<T, double> accessor )
        where T : Point2D
    {
        var val = accessor( position );
        if ( val is double.NaN )
        {
            return null;
        }

        var unit = units.GetLengthUnit();
        var value = UnitConverter.ConvertValue( val, Unit.Meter, unit );
        if ( includeUnits )
        {
            return units != UnitSystem.Imperial
                ? $"{value:0.###} {unit.ToShortString()}"
                : $"{value:0.##} {unit.ToShortString()}";
        }

        return units != UnitSystem.Imperial
            ? $"{value:0.###}"
            : $"{value:0.##}";
    }

    /// <summary>
    /// Returns null for 2D points and for a NaN Z. A Z of exactly zero also counts as missing,
    /// except on a GnssPosition that has a timestamp, where zero is shown as a real elevation. If
    /// no format is given, Imperial uses "0.##" and other systems "0.###".
    /// </summary>
    public static string? ToElevationDisplayString<T>( this T position, UnitSystem units, string? format = null )
        where T : Point2D
    {
        if ( position is not Point3D p3d )
        {
            return null;
        }

        var val = p3d.Z;
        if ( val is double.NaN )
        {
            return null;
        }

        if ( position is GnssPosition gps )
        {
            if ( val == 0.0 && gps.TimeStamp is null )
            {
                return null;
            }
        }
        else if ( val == 0.0 )
        {
            return null;
        }

        var unit = units.GetLengthUnit();
        var elevation = UnitConverter.ConvertValue( val, Unit.Meter, unit );
        format ??= units == UnitSystem.Imperial ? "0.##" : "0.###";
        return elevation.ToString( format ) + " " + unit.ToShortString();
    }

    /// <summary>
    /// Appends nothing for 2D points or a NaN Z. Unlike the string overload, it does append a zero
    /// elevation.
    /// </summary>
    public static void ToElevationDisplayString<T>( this T position, UnitSystem units, StringBuilder stringBuilder )
        where T : Point2D
    {
        if ( position is not Point3D p3d )
        {
            return;
        }

        var val = p3d.Z;
        if ( double.IsNaN( val ) )
        {
            return;
        }

        var unit = units.GetLengthUnit();
        if ( units == UnitSystem.Imperial )
        {
            stringBuilder.AppendFormat( "{0:0.##} {1}", UnitConverter.ConvertValue( val, Unit.Meter, unit ), unit.ToShortString() );
        }
        else
        {
            stringBuilder.AppendFormat( "{0:0.###} {1}", UnitConverter.ConvertValue( val, Unit.Meter, unit ), unit.ToShortString() );
        }
    }

    /// <summary>
    /// Converts <seealso cref="Point2D" /> object to a <seealso cref="GnssPosition" /> object.
    /// </summary>
    /// <param name="p">Object to convert.</param>
    /// <param name="timestamp">Optional timestamp value for the result.</param>
    /// <returns>A new <seealso cref="GnssPosition" /> object.</returns>
    public static GnssPosition ToGnssPosition<T>( this T p, DateTime? timestamp = null )
        where T : Point2D
    {
        // An existing GnssPosition is returned as the same instance, and timestamp is ignored.
        // Other points pass Y as latitude and X as longitude, and 2D points get NaN as altitude.
        if ( p is GnssPosition gps )
        {
            return gps;
        }

        return p is Point3D p3
            ? new GnssPosition( timestamp, p.Y, p.X, p3.Z )
            : new GnssPosition( timestamp, p.Y, p.X, double.NaN );
    }

    #endregion

    #region NetTopologySuite

    public static string ToLatitudeDisplayString<T>( this T position, GeographicPositionFormat positionFormat )
        where T : Point2D
    {
        var format = PositionFormats.ToPositionFormatString( positionFormat );
        // The final flag is false here and true in the longitude method, which lets
        // GnssPosition.ToString tell the two axes apart. The current culture is used.
        return GnssPosition.ToString( position.Y, format, CultureInfo.CurrentCulture, false );
    }

    /// <summary>
    /// A sequence with fewer than two points gives null, because a line string needs at least two
    /// coordinates. An array input is reused rather than enumerated again.
    /// </summary>
    public static LineString? ToLineString( this IEnumerable<GnssPosition> points )
    {
        var arr = points as GnssPosition[] ?? points.ToArray();
        return arr.Length > 1 ? new LineString( arr.Select( p => p.ToCoordinate() ).ToArray() ) : null;
    }

    public static string ToLongitudeDisplayString<T>( this T position, GeographicPositionFormat positionFormat )
        where T : Point2D
    {
        var format = PositionFormats.ToPositionFormatString( positionFormat );
        return GnssPosition.ToString( position.X, format, CultureInfo.CurrentCulture, true );
    }

    public static NetTopologySuite.Geometries.Point ToPoint( this GnssPosition gnssPosition )
    {
        return new NetTopologySuite.Geometries.Point( gnssPosition.ToCoordinate() );
    }

    /// <summary>
    /// A LinearRing needs at least four coordinates and must be closed, so short inputs are padded.
    /// One point becomes the same coordinate four times, two points become an out-and-back A,B,B,A,
    /// and three become a closed triangle. Longer inputs are closed by appending the first point if
    /// needed. Null entries are not filtered out.
    /// </summary>
    public static Polygon? ToPolygon( this IEnumerable<GnssPosition?> points )
    {
        var arr = points as GnssPosition?[] ?? points.ToArray();
        if ( arr.Length == 0 )
        {
            return null;
        }

        LineString? ls;
        if ( arr.Length == 1 )
        {
            ls = new LineString( [ arr[ 0 ]!.ToCoordinate(), arr[ 0 ]!.ToCoordinate(), arr[ 0 ]!.ToCoordinate(), arr[ 0 ]!.ToCoordinate() ] );
        }
        else if ( arr.Length == 2 )
        {
            ls = new LineString( [ arr[ 0 ]!.ToCoordinate(), arr[ 1 ]!.ToCoordinate(), arr[ 1 ]!.ToCoordinate(), arr[ 0 ]!.ToCoordinate() ] );
        }
        else if ( arr.Length == 3 )
        {
            ls = new LineString( [ arr[ 0 ]!.ToCoordinate(), arr[ 1 ]!.ToCoordinate(), arr[ 2 ]!.ToCoordinate(), arr[ 0 ]!.ToCoordinate() ] );
        }
        else
        {
            if ( arr.First() != arr.Last() )
            {
                ls = ToLineString( arr.Append( arr.First() )! );
            }
            else
            {
                ls = ToLineString( arr! );
            }
        }

        if ( ls is null )
        {
            return null;
        }

        return new Polygon( new LinearRing( ls.Coordinates ) );
    }

    /// <summary>
    /// Null for 2D points and for 3D points whose Z is NaN.
    /// </summary>
    public static double? GetZ( this Point2D point )
    {
        return point is Point3D p3 && !double.IsNaN( p3.Z ) ? p3.Z : default( double? );
    }

    /// <summary>
    /// NetTopologySuite takes X as longitude and Y as latitude. An altitude within double.Epsilon
    /// of zero, or NaN (because NaN &gt; ε is false), gives a 2D Coordinate, so zero and missing
    /// altitudes look the same.
    /// </summary>
    public static Coordinate ToCoordinate( this GnssPosition gnssPosition )
    {
        return Math.Abs( gnssPosition.SeaLevelAltitude ) > double.Epsilon
            ? new CoordinateZ( gnssPosition.Longitude, gnssPosition.Latitude, gnssPosition.SeaLevelAltitude )
            : new Coordinate( gnssPosition.Longitude, gnssPosition.Latitude );
    }

    #endregion
}
