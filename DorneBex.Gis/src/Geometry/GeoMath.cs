/*
 * Provides geodesic math on the WGS84 ellipsoid. Inverse solves Vincenty's inverse problem and
 * returns both the distance and the initial bearing; GetDistance, GetBearing and
 * GetCrossTrackError all build on it. GetDestinationCoordinate solves the direct problem on its
 * own. Both iterations stop when a step changes by less than 1e-12 rad, or after 200 passes, and
 * then use the last values.
 */
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Units;

namespace DorneBex.Gis.Geometry;

/// <summary>
/// Geodesic calculations on the WGS84 ellipsoid (Vincenty's formulae) for points whose X is the
/// longitude and Y the latitude, in degrees. Bearings are degrees clockwise from true north.
/// </summary>
public static class GeoMath
{
    private const double SemiMajorAxis = 6378137.0;
    private const double Flattening = 1 / 298.257223563;
    /// <summary>
    /// The polar radius b is derived from a and the flattening, giving about 6356752.314 m.
    /// </summary>
    private const double SemiMinorAxis = SemiMajorAxis * (1 - Flattening);
    private const double DegToRad = Math.PI / 180.0;
    private const double RadToDeg = 180.0 / Math.PI;

    /// <summary>
    /// The geodesic distance between two points.
    /// </summary>
    public static GeoDistance GetDistance(Point2D from, Point2D to) => new(Inverse(from, to).Distance);

    /// <summary>
    /// The initial bearing, in [0, 360), of the geodesic from <paramref name="from"/> to <paramref name="to"/>.
    /// </summary>
    public static double GetBearing(Point2D from, Point2D to) => Inverse(from, to).Bearing;

    /// <summary>
    /// The position reached by travelling <paramref name="distanceMeters"/> from <paramref name="start"/>
    /// along <paramref name="bearing"/>. A 3D start keeps its height; a 2D one gives a NaN altitude.
    /// </summary>
    public static GnssPosition GetDestinationCoordinate(Point2D start, double bearing, double distanceMeters)
    {
        var altitude = start is Point3D p3 ? p3.Z : double.NaN;
        // A zero distance returns the start unchanged and skips the iteration.
        if (distanceMeters == 0)
        {
            // GnssPosition takes latitude first, so Y is passed before X.
            return new GnssPosition(start.Y, start.X, altitude);
        }

        var alpha1 = bearing * DegToRad;
        var sinAlpha1 = Math.Sin(alpha1);
        var cosAlpha1 = Math.Cos(alpha1);

        // These are the reduced latitude U1 and sigma1, the angular distance on the auxiliary
        // sphere from the equator to the start.
        var tanU1 = (1 - Flattening) * Math.Tan(start.Y * DegToRad);
        var cosU1 = 1 / Math.Sqrt(1 + (tanU1 * tanU1));
        var sinU1 = tanU1 * cosU1;
        var sigma1 = Math.Atan2(tanU1, cosAlpha1);
        var sinAlpha = cosU1 * sinAlpha1;
        var cosSqAlpha = 1 - (sinAlpha * sinAlpha);
        // uSq drives the A and B series coefficients, which convert between ellipsoid distance and
        // auxiliary-sphere angle.
        var uSq = cosSqAlpha * ((SemiMajorAxis * SemiMajorAxis) - (SemiMinorAxis * SemiMinorAxis)) / (SemiMinorAxis * SemiMinorAxis);
        var a = 1 + (uSq / 16384 * (4096 + (uSq * (-768 + (uSq * (320 - (175 * uSq)))))));
        var b = uSq / 1024 * (256 + (uSq * (-128 + (uSq * (74 - (47 * uSq))))));

        // The first guess treats the distance as a plain arc on a sphere of radius b·A. Each pass
        // then adds the deltaSigma correction.
        var sigma = distanceMeters / (SemiMinorAxis * a);
        double sigmaPrev, cos2SigmaM, sinSigma, cosSigma;
        var iterations = 0;
        do
        {
            cos2SigmaM = Math.Cos((2 * sigma1) + sigma);
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            var deltaSigma = b * sinSigma * (cos2SigmaM + (b / 4 * ((cosSigma * (-1 + (2 * cos2SigmaM * cos2SigmaM))) -
                (b / 6 * cos2SigmaM * (-3 + (4 * sinSigma * sinSigma)) * (-3 + (4 * cos2SigmaM * cos2SigmaM))))));
            sigmaPrev = sigma;
            sigma = (distanceMeters / (SemiMinorAxis * a)) + deltaSigma;
        }
        while (Math.Abs(sigma - sigmaPrev) > 1e-12 && ++iterations < 200);

        // These trigonometric terms are recomputed from the final sigma, because the loop's values
        // belong to the previous guess.
        cos2SigmaM = Math.Cos((2 * sigma1) + sigma);
        sinSigma = Math.Sin(sigma);
        cosSigma = Math.Cos(sigma);
        var x = (sinU1 * sinSigma) - (cosU1 * cosSigma * cosAlpha1);
        var lat2 = Math.Atan2((sinU1 * cosSigma) + (cosU1 * sinSigma * cosAlpha1),
            (1 - Flattening) * Math.Sqrt((sinAlpha * sinAlpha) + (x * x)));
        // lambda is the longitude difference on the auxiliary sphere. The c term corrects it to
        // the ellipsoid difference l.
        var lambda = Math.Atan2(sinSigma * sinAlpha1, (cosU1 * cosSigma) - (sinU1 * sinSigma * cosAlpha1));
        var c = Flattening / 16 * cosSqAlpha * (4 + (Flattening * (4 - (3 * cosSqAlpha))));
        var l = lambda - ((1 - c) * Flattening * sinAlpha *
            (sigma + (c * sinSigma * (cos2SigmaM + (c * cosSigma * (-1 + (2 * cos2SigmaM * cos2SigmaM)))))));

        var lon2 = (start.X * DegToRad) + l;
        // Wraps the longitude into [-π, π). For example, a sum of 190° becomes (190 + 540) mod 360
        // - 180 = -170°.
        lon2 = ((lon2 + (3 * Math.PI)) % (2 * Math.PI)) - Math.PI;

        return new GnssPosition(lat2 * RadToDeg, lon2 * RadToDeg, altitude);
    }

    /// <summary>
    /// The signed distance of <paramref name="point"/> from the great circle through
    /// <paramref name="pathStart"/> and <paramref name="pathEnd"/>: positive to the right of the
    /// direction of travel, negative to the left.
    /// </summary>
    public static GeoDistance GetCrossTrackError(Point2D pathStart, Point2D pathEnd, Point2D point)
    {
        // Uses the spherical cross-track formula on a mean radius of √(a·b), about 6367 km. The
        // distance and bearing to the point come from the ellipsoid.
        var toPoint = Inverse(pathStart, point);
        var radius = Math.Sqrt(SemiMajorAxis * SemiMinorAxis);
        var angularDistance = toPoint.Distance / radius;
        // A point clockwise of the path bearing gives a positive sine. For example, with a path
        // bearing of 0° and the point at 90°, the result is positive, to the right.
        var bearingDelta = (toPoint.Bearing - GetBearing(pathStart, pathEnd)) * DegToRad;
        return new GeoDistance(Math.Asin(Math.Sin(angularDistance) * Math.Sin(bearingDelta)) * radius);
    }

    private static (double Distance, double Bearing) Inverse(Point2D from, Point2D to)
    {
        // The longitudes give the first guess of lambda, and the latitudes become reduced
        // latitudes U1 and U2.
        var l = (to.X - from.X) * DegToRad;
        var tanU1 = (1 - Flattening) * Math.Tan(from.Y * DegToRad);
        var cosU1 = 1 / Math.Sqrt(1 + (tanU1 * tanU1));
        var sinU1 = tanU1 * cosU1;
        var tanU2 = (1 - Flattening) * Math.Tan(to.Y * DegToRad);
        var cosU2 = 1 / Math.Sqrt(1 + (tanU2 * tanU2));
        var sinU2 = tanU2 * cosU2;

        double lambda = l, lambdaPrev;
        double sinLambda, cosLambda, sinSigma, cosSigma, sigma, cosSqAlpha, cos2SigmaM;
        var iterations = 0;
        do
        {
            sinLambda = Math.Sin(lambda);
            cosLambda = Math.Cos(lambda);
            var sinSqSigma = ((cosU2 * sinLambda) * (cosU2 * sinLambda)) +
                             (((cosU1 * sinU2) - (sinU1 * cosU2 * cosLambda)) * ((cosU1 * sinU2) - (sinU1 * cosU2 * cosLambda)));
            sinSigma = Math.Sqrt(sinSqSigma);
            // A sine of zero means coincident points, which return distance 0 and bearing 0.
            if (sinSigma == 0)
            {
                // Coincident points.
                return (0, 0);
            }

            cosSigma = (sinU1 * sinU2) + (cosU1 * cosU2 * cosLambda);
            sigma = Math.Atan2(sinSigma, cosSigma);
            var sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
            cosSqAlpha = 1 - (sinAlpha * sinAlpha);
            // On the equator cosSqAlpha is 0 and the term drops out.
            cos2SigmaM = cosSqAlpha != 0 ? cosSigma - (2 * sinU1 * sinU2 / cosSqAlpha) : 0;
            var c = Flattening / 16 * cosSqAlpha * (4 + (Flattening * (4 - (3 * cosSqAlpha))));
            lambdaPrev = lambda;
            // Each pass refines lambda from the previous guess until it changes by less than 1e-12
            // rad.
            lambda = l + ((1 - c) * Flattening * sinAlpha *
                (sigma + (c * sinSigma * (cos2SigmaM + (c * cosSigma * (-1 + (2 * cos2SigmaM * cos2SigmaM)))))));
        }
        while (Math.Abs(lambda - lambdaPrev) > 1e-12 && ++iterations < 200);

        var uSq = cosSqAlpha * ((SemiMajorAxis * SemiMajorAxis) - (SemiMinorAxis * SemiMinorAxis)) / (SemiMinorAxis * SemiMinorAxis);
        var a = 1 + (uSq / 16384 * (4096 + (uSq * (-768 + (uSq * (320 - (175 * uSq)))))));
        var b = uSq / 1024 * (256 + (uSq * (-128 + (uSq * (74 - (47 * uSq))))));
        var deltaSigma = b * sinSigma * (cos2SigmaM + (b / 4 * ((cosSigma * (-1 + (2 * cos2SigmaM * cos2SigmaM))) -
            (b / 6 * cos2SigmaM * (-3 + (4 * sinSigma * sinSigma)) * (-3 + (4 * cos2SigmaM * cos2SigmaM))))));
        // This is the final ellipsoid distance in metres, from the last sigma and the series
        // corrections.
        var distance = SemiMinorAxis * a * (sigma - deltaSigma);

        var alpha1 = Math.Atan2(cosU2 * sinLambda, (cosU1 * sinU2) - (sinU1 * cosU2 * cosLambda));
        // atan2 gives (-180, 180]. Adding 360 and taking mod 360 maps this to [0, 360); for
        // example, -90 becomes 270.
        var bearing = ((alpha1 * RadToDeg) + 360) % 360;
        return (distance, bearing);
    }
}
