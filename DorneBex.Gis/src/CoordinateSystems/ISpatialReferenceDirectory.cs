using DorneBex.Gis.Geometry;
using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Looks up coordinate systems by SRID, with LocalCache as the local store.
/// </summary>
public interface ISpatialReferenceDirectory
{
	ICoordinateSystemsCache LocalCache { get; }

	/// <summary>
	/// Lookup a coordinate system by its SRID, supports automatic lookup from local cache or server.
	/// </summary>
	/// <param name="srid">a valid SRID</param>
	/// <param name="type">the source of the SRID</param>
	Task<CoordinateSystem?> LookupCoordinateSystem(int srid, SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg);
}
