using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Local, disposable store of coordinate systems indexed by SRID, including the recent-use history.
/// Close or dispose it when it is no longer needed.
/// </summary>
public interface ICoordinateSystemsCache : IAsyncDisposable
{
	/// <summary>
	/// Insert an entry in the local cache table using the specified spatial reference system
	/// to obtain a name and area of use if it is defined.
	/// </summary>
	/// <param name="coordinateSystem">the CRS to be added to the cache</param>
	/// <param name="srid">the srid to use as the cache index</param>
	Task Add(IInfo coordinateSystem, int srid);

	/// <summary>
	/// Close and dispose the local cache database.
	/// </summary>
	Task Close();

	/// <summary>
	/// List of the CRS that a user has indicated they used most recently.
	/// </summary>
	Task<IEnumerable<IRecentSridInfo>> GetRecent(int limit = 10);

	/// <summary>
	/// Lookup a coordinate system by its SRID.
	/// </summary>
	/// <param name="srid">a valid SRID</param>
	/// <param name="markAsRecent">set as true if it has been used before and should be marked as a recently used item</param>
	Task<CoordinateSystem?> Lookup(long srid, bool markAsRecent = false);

	/// <summary>
	/// Text search with no filters applied, so geographic, geocentric and projected systems are all
	/// included.
	/// </summary>
	Task<IEnumerable<CoordinateSystem>?> Search(string text);

	/// <summary>
	/// Search for coordinate system based on criteria passed in.
	/// </summary>
	/// <param name="text">text to search with</param>
	/// <param name="filterGeographic">remove Geographic from the search</param>
	/// <param name="filterGeocentric">remove Geocentric from the search</param>
	/// <param name="filterProjected">remove Projected from the search</param>
	Task<IEnumerable<CoordinateSystem>?> Search(string text, bool filterGeographic, bool filterGeocentric = false, bool filterProjected = false);

	/// <summary>
	/// Search with match segments so UI can highlight matched text.
	/// </summary>
	Task<IReadOnlyList<CoordinateSystemMatch>?> SearchMatches(
		string text,
		bool filterGeographic,
		bool filterGeocentric = false,
		bool filterProjected = false,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Stores the given recent entry, including its timestamp and favorite flag.
	/// </summary>
	Task UpdateRecent(IRecentSridInfo recentlyUsed);

	/// <summary>
	/// Get the Area of Use for a given SRID from the CrsCache
	/// </summary>
	Task<CrsAreaOfUse?> GetAreaOfUse(long srid);

	/// <summary>
	/// Get datum shift information for a SRID from local Spatial Reference System tables.
	/// </summary>
	/// <param name="srid">Spatial Reference ID</param>
	/// <returns>CrsDatumShiftParameters that defines shift information</returns>
	CrsDatumShiftParameters? GetDatumShift(long srid);
}
