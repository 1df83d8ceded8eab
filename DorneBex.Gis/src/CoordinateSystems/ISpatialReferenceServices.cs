using DorneBex.Gis.Geometry;
using ProjNet.CoordinateSystems;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Holds the current source and target CRS pair and transforms coordinates between them. The Update
/// methods change the pair that later Transform calls use.
/// </summary>
public interface ISpatialReferenceServices
{
	/// <summary>
	/// Directory used to resolve SRIDs when the source or target is updated.
	/// </summary>
	ISpatialReferenceDirectory Directory { get; }

	/// <summary>
	/// SRID of FromSystem; it is kept in step by UpdateSourceSrid.
	/// </summary>
	int SourceSrid { get; }

	CoordinateSystem FromSystem { get; }

	CoordinateSystem ToSystem { get; }

	/// <summary>
	/// SRID of ToSystem; it is kept in step by UpdateTargetSrid.
	/// </summary>
	int TargetSrid { get; }

	/// <summary>
	/// Null when the point falls in no known state plane zone.
	/// </summary>
	int? GetStatePlaneSridForLocation(Point2D point2D);

	/// <summary>
	/// Get the Area of Use, also described as the zone bounds, a geographic overview of where
	/// in the world this coordinate system is valid.  Not all CRS will have this information but
	/// a great deal do and we can save this for future zone checking and other geographic decisions
	/// we need to make.
	/// </summary>
	Task<CrsAreaOfUse?> GetAreaOfUse(CoordinateSystem crs);

	/// <summary>
	/// Transforms the point in place from the source system to the target system.
	/// </summary>
	void Transform<T>(T point) where T : Point2D;

	/// <summary>
	/// In-place transform with an epoch for time-dependent datum transformations.
	/// </summary>
	void Transform<T>(T point, DateTime epoch) where T : Point2D;

	/// <summary>
	/// Transform a geometry by transforming a point object which contains it's encoded coordinate system.
	/// </summary>
	/// <typeparam name="T">an implementation of Point2d</typeparam>
	Task Transform<T>(int fromSrid, int toSrid, T point) where T : Point2D;

	/// <summary>
	/// Perform a coordinate transformation on the independent x and y values.
	/// </summary>
	/// <param name="x">longitude and eastings</param>
	/// <param name="y">latitude and northings</param>
	/// <returns>A valid ValueTuple with independent (x, y) values</returns>
	(double x, double y) Transform(double x, double y);

	/// <summary>
	/// Transform a coordinate pair with CRS epoch information. Incorporates epoch as fourth dimension for deformation model transformations.
	/// </summary>
	/// <param name="x">longitude and eastings</param>
	/// <param name="y">latitude and northings</param>
	/// <param name="epoch">The epoch/date for the coordinate transformation (CRS epoch information)</param>
	/// <returns>A valid ValueTuple with independent (x, y) values</returns>
	(double x, double y) Transform(double x, double y, DateTime epoch);

	/// <summary>
	/// Perform coordinate transform including the z component of the coordinate triple.
	/// </summary>
	/// <param name="x">longitude and eastings</param>
	/// <param name="y">latitude and northings</param>
	/// <param name="z">depth or height, must be in meters</param>
	/// <returns>A valid ValueTuple with independent (x, y, z) values</returns>
	(double x, double y, double z) Transform(double x, double y, double z);

	/// <summary>
	/// Transform a 3D coordinate with CRS epoch information. Incorporates epoch as fourth dimension for deformation model transformations.
	/// </summary>
	/// <param name="x">longitude and eastings</param>
	/// <param name="y">latitude and northings</param>
	/// <param name="z">depth or height, must be in meters</param>
	/// <param name="epoch">The epoch/date for the coordinate transformation (CRS epoch information)</param>
	/// <returns>A valid ValueTuple with independent (x, y, z) values</returns>
	(double x, double y, double z) Transform(double x, double y, double z, DateTime epoch);

	/// <summary>
	/// Update the source SRID to be not nullable value.
	/// Will throw an ArgumentException if the SRID is not valid.
	/// </summary>
	Task UpdateSourceSrid(int sourceSrid);

	/// <summary>
	/// Sets the source directly from an already resolved system, with no SRID lookup.
	/// </summary>
	void UpdateSourceSrid(CoordinateSystem fromSystem);

	/// <summary>
	/// Update the target SRID to be not nullable value.
	/// Will throw an ArgumentException if the SRID is not valid.
	/// </summary>
	Task UpdateTargetSrid(int targetSrid);

	/// <summary>
	/// Sets the target directly from an already resolved system; the parameter name is reused from
	/// the source overload.
	/// </summary>
	void UpdateTargetSrid(CoordinateSystem fromSystem);
}
