/*
 * Exposes a geometry's first four coordinates as named corner points, each converted with
 * ToPoint3D.
 */
using DorneBex.DataSync.IO;
using DorneBex.Gis.Geometry;
using NetTopologySuite.Geometries;

namespace ELBELIA.Alta.Storage.DataSync;

internal static class GeometryHelper
{
    /// <summary>
    /// Assumes vertices run clockwise from bottom-left; fewer than four coordinates makes these
    /// index lookups throw.
    /// </summary>
    public static Point3D BottomLeftCorner(this Geometry geometry) =>
        geometry.Coordinates[0].ToPoint3D();

    public static Point3D TopLeftCorner(this Geometry geometry) =>
        geometry.Coordinates[1].ToPoint3D();

    public static Point3D TopRightCorner(this Geometry geometry) =>
        geometry.Coordinates[2].ToPoint3D();

    public static Point3D BottomRightCorner(this Geometry geometry) =>
        geometry.Coordinates[3].ToPoint3D();
}
