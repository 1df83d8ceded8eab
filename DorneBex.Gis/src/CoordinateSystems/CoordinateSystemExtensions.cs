using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Helpers on ProjNet coordinate systems and on epochs used by the datum shifts.
/// </summary>
public static class CoordinateSystemExtensions
{
    /// <summary>
    /// The geographic system itself, or the one a projected system is based on; null for others.
    /// </summary>
    public static GeographicCoordinateSystem? GetGeographicCrs(this CoordinateSystem coordinateSystem) =>
        coordinateSystem switch
        {
            GeographicCoordinateSystem geographic => geographic,
            ProjectedCoordinateSystem projected => projected.GeographicCoordinateSystem,
            _ => null
        };

    /// <summary>
    /// True when the datum carries TOWGS84 parameters that are not all zero.
    /// </summary>
    public static bool HasWgs84DatumShiftParameters(this GeographicCoordinateSystem geographic) =>
        geographic.HorizontalDatum?.Wgs84Parameters is { HasZeroValuesOnly: false };

    /// <summary>
    /// True when both horizontal datums carry the same positive authority code, or the same name.
    /// </summary>
    public static bool IsHorizontalDatumMatch(this GeographicCoordinateSystem geographic, GeographicCoordinateSystem other)
    {
        var datum = geographic.HorizontalDatum;
        var otherDatum = other.HorizontalDatum;
        if (datum is null || otherDatum is null)
        {
            return false;
        }

        if (datum.AuthorityCode > 0 && datum.AuthorityCode == otherDatum.AuthorityCode
            && string.Equals(datum.Authority, otherDatum.Authority, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrEmpty(datum.Name) && string.Equals(datum.Name, otherDatum.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The UTC time as a decimal year, e.g. 2020-07-02 12:00 gives about 2020.5.
    /// </summary>
    public static double ToEpoch(this DateTime dateTime)
    {
        var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
        var yearStart = new DateTime(utc.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var yearLength = yearStart.AddYears(1) - yearStart;
        return utc.Year + ((utc - yearStart).TotalDays / yearLength.TotalDays);
    }

    public static double? ToEpoch(this DateTime? dateTime) => dateTime?.ToEpoch();
}
