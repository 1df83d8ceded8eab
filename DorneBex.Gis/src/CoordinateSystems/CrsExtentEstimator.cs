using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Provides fallback extents for projected CRS definitions. State Plane zones are resolved
/// through the optional State Plane resolver; Transverse Mercator projections use a
/// generic estimate around their central meridian.
/// </summary>
public static class CrsExtentEstimator
{
    /// <summary>
    /// UTM is recognised only when both false easting and scale factor match these values, within
    /// 1e-3 m and 1e-6.
    /// </summary>
    private const double UtmFalseEasting = 500000.0;
    private const double UtmScaleFactor = 0.9996;
    /// <summary>
    /// Only half of this value is used, as the threshold that separates southern-hemisphere UTM
    /// zones from northern ones.
    /// </summary>
    private const double UtmSouthernFalseNorthing = 10000000.0;

    /// <summary>
    /// Resolves a projected CRS extent. State Plane zones known to the resolver use their
    /// exact extent. Transverse Mercator projections follow their central meridian by ±3°
    /// for UTM and ±5° for every other TM projection; UTM latitude spans 0°–84°N or 80°S–0°
    /// by hemisphere, other TM projections span 80°S–84°N. Unsupported projections
    /// return <see langword="null"/>, leaving extent absent.
    /// </summary>
    /// <param name="crs">The CRS to estimate.</param>
    /// <param name="statePlane">Optional State Plane resolver.</param>
    /// <returns>Estimated extent data, or <see langword="null"/> if none can be computed.</returns>
    public static CrsAreaOfUse? Estimate(CoordinateSystem crs, StatePlaneCrsIdentifierService? statePlane = null)
    {
        if (crs is not ProjectedCoordinateSystem projected)
        {
            return null;
        }

        // Casting to int truncates the authority code; when there is no resolver or the zone is
        // unknown, the Transverse Mercator estimate is used instead.
        var exactStatePlane = statePlane?.GetZoneExtentForSrid((int)projected.AuthorityCode);
        if (exactStatePlane is not null)
        {
            return exactStatePlane;
        }

        return EstimateTransverseMercator(projected);
    }

    private static CrsAreaOfUse? EstimateTransverseMercator(ProjectedCoordinateSystem projected)
    {
        var projection = projected.Projection;
        if (projection is null)
        {
            return null;
        }

        // ClassName and Name are joined so that a match in either one counts, with underscore and
        // space spellings both accepted.
        var projectionName = projection.ClassName + " " + projection.Name;
        if (projectionName.IndexOf("Transverse_Mercator", StringComparison.OrdinalIgnoreCase) < 0 &&
            projectionName.IndexOf("Transverse Mercator", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return null;
        }

        // Without a central meridian no longitude span can be built, so the extent stays absent.
        var centralMeridian = GetParameter(projection, "central_meridian");
        if (!centralMeridian.HasValue)
        {
            return null;
        }

        var falseEasting = GetParameter(projection, "false_easting");
        var falseNorthing = GetParameter(projection, "false_northing");
        var scaleFactor = GetParameter(projection, "scale_factor");

        // UTM uses lon ± 3°; State Plane and other transverse Mercator projections use lon ± 5°.
        var isUtm = scaleFactor.HasValue && Math.Abs(scaleFactor.Value - UtmScaleFactor) < 1e-6 &&
                    falseEasting.HasValue && Math.Abs(falseEasting.Value - UtmFalseEasting) < 1e-3;
        // For example, a UTM central meridian of -75 gives -78 to -72; a non-UTM meridian of 179
        // gives 174 to -176 once normalised.
        var delta = isUtm ? 3.0 : 5.0;

        // After normalisation west can be greater than east when the span crosses the
        // antimeridian; the values are passed on as they are.
        var west = NormalizeLongitude(centralMeridian.Value - delta);
        var east = NormalizeLongitude(centralMeridian.Value + delta);

        double south, north;
        if (isUtm)
        {
            // A false northing above 5,000,000 counts as southern; a missing false northing counts
            // as northern.
            var southern = falseNorthing.HasValue && falseNorthing.Value > UtmSouthernFalseNorthing / 2.0;
            south = southern ? -80.0 : 0.0;
            north = southern ? 0.0 : 84.0;
        }
        else
        {
            south = -80.0;
            north = 84.0;
        }

        return new CrsAreaOfUse(south, north, west, east, projected.Name);
    }

    private static double? GetParameter(IProjection projection, string name)
    {
        try
        {
            // Any lookup failure, such as a missing parameter, becomes null, so absent and
            // unreadable parameters are handled the same way.
            return projection.GetParameter(name)?.Value;
        }
        catch
        {
            return null;
        }
    }

    private static double NormalizeLongitude(double longitude)
    {
        while (longitude > 180.0)
        {
            longitude -= 360.0;
        }

        while (longitude < -180.0)
        {
            longitude += 360.0;
        }

        return longitude;
    }
}
