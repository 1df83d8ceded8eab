using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Performs geographic datum transformation using Bursa-Wolf 7-parameter Helmert.
/// </summary>
internal static class PreciseGeographicTransform
{
    private const double DegToRad = 0.017453292519943295;
    private const double RadToDeg = 57.29577951308232;
    private const double ArcSecToRad = 4.84813681109536e-06; // 1 / 206264.806

    /// <summary>
    /// Transform a geographic coordinate from source datum to target datum.
    /// Returns (longitude, latitude) in degrees.
    /// </summary>
    public static (double Lon, double Lat) Transform(
        GeographicCoordinateSystem source,
        GeographicCoordinateSystem target,
        double lonDeg,
        double latDeg,
        Wgs84ConversionInfo? sourceOverride = null,
        Wgs84ConversionInfo? targetOverride = null)
    {
        var (lon, lat, _) = Transform3D(source, target, lonDeg, latDeg, 0.0, hasHeight: false, sourceOverride, targetOverride);
        return (lon, lat);
    }

    /// <summary>
    /// Transform a geographic coordinate from source datum to target datum, preserving height.
    /// Returns (longitude, latitude, height) in degrees/metres.
    /// </summary>
    public static (double Lon, double Lat, double Height) Transform(
        GeographicCoordinateSystem source,
        GeographicCoordinateSystem target,
        double lonDeg,
        double latDeg,
        double height,
        Wgs84ConversionInfo? sourceOverride = null,
        Wgs84ConversionInfo? targetOverride = null)
    {
        return Transform3D(source, target, lonDeg, latDeg, height, hasHeight: true, sourceOverride, targetOverride);
    }

    /// <summary>
    /// Shared three-dimensional geographic transformation core.
    /// </summary>
    private static (double Lon, double Lat, double Height) Transform3D(
        GeographicCoordinateSystem source,
        GeographicCoordinateSystem target,
        double lonDeg,
        double latDeg,
        double height,
        bool hasHeight,
        Wgs84ConversionInfo? sourceOverride = null,
        Wgs84ConversionInfo? targetOverride = null)
    {
        // A shortcut applies only when both arguments are the same instance; systems that are
        // equal but separate still go through the geocentric round trip.
        if (ReferenceEquals(source, target))
        {
            return (lonDeg, latDeg, height);
        }

        var srcEll = source.HorizontalDatum.Ellipsoid;
        var srcA   = srcEll.SemiMajorAxis;
        var srcInvF = srcEll.InverseFlattening;

        var tgtEll = target.HorizontalDatum.Ellipsoid;
        var tgtA   = tgtEll.SemiMajorAxis;
        var tgtInvF = tgtEll.InverseFlattening;

        // Without a height the point is placed on the source ellipsoid, and the computed height is
        // thrown away in the result.
        var heightInput = hasHeight ? height : 0.0;

        var (x, y, z) = GeodeticToGeocentric(lonDeg * DegToRad, latDeg * DegToRad, heightInput, srcA, srcInvF);
        var (lon, lat, h) = (0.0, 0.0, 0.0);

        // With equal datum parameters no Helmert step runs, but the ellipsoid change is still
        // applied through the geocentric conversion.
        if (!source.HorizontalDatum.EqualParams(target.HorizontalDatum))
        {
            var nameEqual = source.HorizontalDatum.Name == target.HorizontalDatum.Name;
            var authorityEqual = source.HorizontalDatum.AuthorityCode == target.HorizontalDatum.AuthorityCode &&
                                 source.HorizontalDatum.AuthorityCode > 0;

            // The shift is skipped only when both the name and a positive authority code match.
            if (!nameEqual || !authorityEqual)
            {
                // An override, such as epoch-dependent parameters from
                // CrsDatumShiftParameters.AtEpoch, replaces the datum's own parameters; all-zero
                // sets count as identity and are skipped.
                var srcWgs84 = sourceOverride ?? source.HorizontalDatum.Wgs84Parameters;
                if (srcWgs84 is not null && !srcWgs84.HasZeroValuesOnly)
                {
                    (x, y, z) = ApplyBursaWolfForward(x, y, z, srcWgs84);
                }

                var tgtWgs84 = targetOverride ?? target.HorizontalDatum.Wgs84Parameters;
                if (tgtWgs84 is not null && !tgtWgs84.HasZeroValuesOnly)
                {
                    (x, y, z) = ApplyBursaWolfInverse(x, y, z, tgtWgs84);
                }
            }
        }

        (lon, lat, h) = GeocentricToGeodetic(x, y, z, tgtA, tgtInvF);
        return (lon * RadToDeg, lat * RadToDeg, hasHeight ? h : height);
    }

    // ── Geodetic ↔ Geocentric ────────────────────────────────────────────────

    /// <summary>Geodetic (lon, lat, h) → Geocentric (X, Y, Z).</summary>
    public static (double X, double Y, double Z) GeodeticToGeocentric(
        double lonRad, double latRad, double h, double a, double invF)
    {
        // An inverse flattening of 0 or less is read as a sphere, with f = 0 and e2 = 0.
        var f = invF > 0 ? 1.0 / invF : 0.0;
        var e2 = (2.0 * f) - (f * f);

        var sinLat = Math.Sin(latRad);
        var cosLat = Math.Cos(latRad);
        var sinLon = Math.Sin(lonRad);
        var cosLon = Math.Cos(lonRad);

        var n = a / Math.Sqrt(1.0 - (e2 * sinLat * sinLat));

        var x = (n + h) * cosLat * cosLon;
        var y = (n + h) * cosLat * sinLon;
        var z = ((n * (1.0 - e2)) + h) * sinLat;

        return (x, y, z);
    }

    /// <summary>
    /// Geocentric (X, Y, Z) → Geodetic (lon, lat, h) via an iterative latitude solution.
    /// </summary>
    public static (double Lon, double Lat, double H) GeocentricToGeodetic(
        double x, double y, double z, double a, double invF)
    {
        var f = invF > 0 ? 1.0 / invF : 0.0;
        var e2 = (2.0 * f) - (f * f);

        var lonRad = Math.Atan2(y, x);
        var p = Math.Sqrt((x * x) + (y * y));

        // The starting guess is the latitude on the ellipsoid surface; repeated passes then
        // correct for height.
        var latRad = Math.Atan2(z, p * (1.0 - e2));

        for (var i = 0; i < 10; i++)
        {
            var sinLat = Math.Sin(latRad);
            var n = a / Math.Sqrt(1.0 - (e2 * sinLat * sinLat));
            var prevLat = latRad;
            latRad = Math.Atan2(z + (e2 * n * sinLat), p);

            if (Math.Abs(latRad - prevLat) < 1e-15)
            {
                break;
            }
        }

        // Compute height
        var sinFinal = Math.Sin(latRad);
        var cosFinal = Math.Cos(latRad);
        var nFinal = a / Math.Sqrt(1.0 - (e2 * sinFinal * sinFinal));

        double hFinal;
        // Close to the poles p / cos(lat) becomes unstable, so the height is taken from Z instead.
        if (Math.Abs(cosFinal) > 1e-10)
        {
            hFinal = (p / cosFinal) - nFinal;
        }
        else
        {
            // At an exact pole, with Z = 0 as well, this divides by zero.
            hFinal = Math.Abs(z) / Math.Abs(sinFinal) - (nFinal * (1.0 - e2));
        }

        return (lonRad, latRad, hFinal);
    }

    // ── Bursa-Wolf 7-parameter Helmert ──────────────────────────────────────

    /// <summary>
    /// Apply Bursa-Wolf 7-parameter transformation (forward: source to WGS84).
    ///
    /// Linearised Helmert (position-vector convention):
    ///   X_wgs84 = Tx + (1 + Ds)*(X - Rz*Y + Ry*Z)
    ///   Y_wgs84 = Ty + (1 + Ds)*(Rz*X + Y  - Rx*Z)
    ///   Z_wgs84 = Tz + (1 + Ds)*(-Ry*X  + Rx*Y  + Z)
    ///
    /// Translations Tx/Ty/Tz are in metres.
    /// Rotations Ex/Ey/Ez are in arc-seconds. 1 ppm == 1e-6 (dimensionless).
    /// </summary>
    public static (double X, double Y, double Z) ApplyBursaWolfForward(
        double x, double y, double z, Wgs84ConversionInfo p)
    {
        var tx = p.Dx;
        var ty = p.Dy;
        var tz = p.Dz;

        var rx = p.Ex * ArcSecToRad;
        var ry = p.Ey * ArcSecToRad;
        var rz = p.Ez * ArcSecToRad;

        var scale = 1.0 + (p.Ppm * 1e-6);

        var xWgs84 = tx + (scale * (x - (rz * y) + (ry * z)));
        var yWgs84 = ty + (scale * ((rz * x) + y  - (rx * z)));
        var zWgs84 = tz + (scale * (-(ry * x)   + (rx * y) + z));

        return (xWgs84, yWgs84, zWgs84);
    }

    /// <summary>
    /// Apply inverse Bursa-Wolf 7-parameter transformation (WGS84 to target).
    /// </summary>
    private static (double X, double Y, double Z) ApplyBursaWolfInverse(
        double x, double y, double z, Wgs84ConversionInfo p)
    {
        var tx = p.Dx;
        var ty = p.Dy;
        var tz = p.Dz;

        var rx = p.Ex * ArcSecToRad;
        var ry = p.Ey * ArcSecToRad;
        var rz = p.Ez * ArcSecToRad;

        var scale = 1.0 + (p.Ppm * 1e-6);

        // Subtract translation then apply inverse linear form; for the small
        // rotations used in real authority datasets (arc-second scale) the
        // inverse linear form (R^T = -R to first order) is sufficient.
        var x1 = x - tx;
        var y1 = y - ty;
        var z1 = z - tz;

        // Translation is removed first and the scale second, which reverses the forward order of
        // scale then translate.
        var invScale = 1.0 / scale;

        // The rotation signs are flipped relative to the forward step, so a forward pass followed
        // by an inverse pass leaves second-order residuals in the rotation terms.
        var xResult = invScale * (x1 + (rz * y1) - (ry * z1));
        var yResult = invScale * (-(rz * x1) + y1  + (rx * z1));
        var zResult = invScale * ((ry * x1) - (rx * y1) + z1);

        return (xResult, yResult, zResult);
    }
}
