/*
 * Aligns the source or target SRID of a spatial services instance with the project's coordinate
 * system. Two thin wrappers fix the direction and call UpdateCrsToMatchProject. That method reads
 * the project SRID, resolves it to a full coordinate system and its geographic base, and sets the
 * base on the services. It returns the full system, or null when storage is missing or no
 * geographic base is found.
 */
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Geometry;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO;

public static class SpatialExtensions
{
    public static Task<ProjNet.CoordinateSystems.CoordinateSystem?> UpdateSourceCrsToMatchProject(this ISpatialReferenceServices services, IDataStorage storage)
    => UpdateCrsToMatchProject(services, storage, false);

    public static Task<ProjNet.CoordinateSystems.CoordinateSystem?> UpdateTargetCrsToMatchProject(this ISpatialReferenceServices services, IDataStorage storage)
    => UpdateCrsToMatchProject(services, storage, true);

    public static async Task<ProjNet.CoordinateSystems.CoordinateSystem?> UpdateCrsToMatchProject(this ISpatialReferenceServices services, IDataStorage? storage, bool matchAsTarget)
    {
        if (storage == null)
        {
            return null;
        }

        var logger = storage.Logger;

        // A project with no SRID is treated as 4326, which takes the WGS 84 branch and skips the
        // directory lookup.
        var projectSrid = storage.ProjectSrid ?? 4326;

        logger.LogDebug("Updating CRS to match project SRID {srid} as {matchAsTarget}", projectSrid, matchAsTarget ? "target" : "source");

        ProjNet.CoordinateSystems.CoordinateSystem coordinateSystem;
        GeographicCoordinateSystem? geographicCrs;

        if (projectSrid == 4326)
        {
            geographicCrs = SpatialReferenceDirectory.Wgs84;
            coordinateSystem = geographicCrs;
        }
        else
        {
            coordinateSystem = await services.Directory.LookupCoordinateSystem(projectSrid).ConfigureAwait(true);
            geographicCrs = coordinateSystem.GetGeographicCrs();

            if (geographicCrs == null)
            {
                storage.Logger.LogWarning("Failed to find geographic CRS for project SRID '{srid}'", projectSrid);
                return null;
            }
        }

        // Only the geographic base is set on the services, even when the project CRS is projected,
        // while the caller gets the full system.
        if (matchAsTarget)
        {
            services.UpdateTargetSrid(geographicCrs);
        }
        else
        {
            services.UpdateSourceSrid(geographicCrs);
        }

        return coordinateSystem;
    }
}
