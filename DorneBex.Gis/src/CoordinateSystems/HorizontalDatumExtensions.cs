using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Horizontal datum helpers on any coordinate system (geographic or projected), as the shapefile
/// import uses them when a .prj names a datum without WGS 84 shift parameters.
/// </summary>
public static class HorizontalDatumExtensions
{
    /// <summary>
    /// The datum of the system, or of the geographic system a projected one is based on.
    /// </summary>
    public static HorizontalDatum? GetHorizontalDatum(this CoordinateSystem coordinateSystem) =>
        coordinateSystem.GetGeographicCrs()?.HorizontalDatum ?? (coordinateSystem as HorizontalCoordinateSystem)?.HorizontalDatum;

    /// <summary>
    /// Replaces the datum of the system and of the geographic system under it, so transformations
    /// from it use the new datum's shift parameters.
    /// </summary>
    public static void SetHorizontalDatum(this CoordinateSystem coordinateSystem, HorizontalDatum datum)
    {
        if (coordinateSystem is HorizontalCoordinateSystem horizontal)
        {
            horizontal.HorizontalDatum = datum;
        }

        if (coordinateSystem.GetGeographicCrs() is { } geographic && !ReferenceEquals(geographic, coordinateSystem))
        {
            geographic.HorizontalDatum = datum;
        }
    }

    public static bool HasWgs84DatumShiftParameters(this CoordinateSystem coordinateSystem) =>
        coordinateSystem.GetGeographicCrs()?.HasWgs84DatumShiftParameters() ?? false;

    public static bool IsHorizontalDatumMatch(this CoordinateSystem coordinateSystem, CoordinateSystem other) =>
        coordinateSystem.GetGeographicCrs() is { } geographic && other.GetGeographicCrs() is { } otherGeographic &&
        geographic.IsHorizontalDatumMatch(otherGeographic);
}

/// <summary>
/// Compares spatial reference objects (systems, datums) by authority and code when both carry a
/// positive code, otherwise by name.
/// </summary>
public sealed class SpatialInfoComparer : IEqualityComparer<IInfo>
{
    public static SpatialInfoComparer Instance { get; } = new();

    public bool Equals(IInfo? x, IInfo? y)
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        if (x.AuthorityCode > 0 && y.AuthorityCode > 0)
        {
            return x.AuthorityCode == y.AuthorityCode && string.Equals(x.Authority, y.Authority, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(IInfo obj) =>
        obj.AuthorityCode > 0
            ? HashCode.Combine(obj.AuthorityCode, obj.Authority?.ToUpperInvariant())
            : (obj.Name?.ToUpperInvariant().GetHashCode() ?? 0);
}

/// <summary>
/// Coordinate systems compared as <see cref="SpatialInfoComparer"/> does.
/// </summary>
public sealed class CoordinateSystemComparer : IEqualityComparer<CoordinateSystem>
{
    public static CoordinateSystemComparer Instance { get; } = new();

    public bool Equals(CoordinateSystem? x, CoordinateSystem? y) => SpatialInfoComparer.Instance.Equals(x, y);

    public int GetHashCode(CoordinateSystem obj) => SpatialInfoComparer.Instance.GetHashCode(obj);
}
