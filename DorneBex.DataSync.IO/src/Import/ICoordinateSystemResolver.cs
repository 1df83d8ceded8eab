using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Abstracts mechanisms for optionally resolving coordinate system instances to be used in
/// converting imported geometries to another coordinate system.
/// </summary>
public interface ICoordinateSystemResolver
{
    /// <summary>
    /// May asynchronously get an instance of a CoordinateSystem.
    /// </summary>
    /// <param name="projectionWkt">A default projection WKt to be substituted for the target spatial 
    /// reference. This is typically the WKT representation of the projection that was discovered while opening
    /// a source provider, for example a .prj file associated with a shapefile.
    /// </param>
    Task<CoordinateSystem?> GetCoordinateSystem(string? projectionWkt = null);
}
