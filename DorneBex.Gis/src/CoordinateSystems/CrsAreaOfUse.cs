using System.Runtime.CompilerServices;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Geographic area of use for a Coordinate Reference System.
/// </summary>
/// <remarks>
/// South / West and North / East are the bounds of the area.
/// A value is considered valid if the latitude is between South and North,
/// and the longitude is between West and East (wraps over the 180th meridian if applicable).
/// </remarks>
public sealed record CrsAreaOfUse( double South, double North, double West, double East, string Name )
{
	/// <summary>
	/// Gets whether this CRS covers the entire globe (or as good as in geodetic terms).
	/// </summary>
	public bool IsGlobal => (South <= -89.0 && North >= 89.0 && Width >= 359.0);

	/// <summary>
	/// Gets the longitudinal (horizontal) range of the coverage, in degrees.
	/// </summary>
	public double Width => West <= East ? East - West : East + 360 - West;

	/// <summary>
	/// Gets the latitudinal (vertical) range of the coverage, in degrees.
	/// </summary>
	public double Height => North - South;

	/// <summary>
	/// Gets the longitudinal center of the coverage, in degrees.
	/// </summary>
	public double CenterLongitude
	{
		get
		{
			// West <= East is the ordinary case; otherwise the area crosses the antimeridian.
			if (West <= East)
			{
				return (West + East) / 2.0;
			}

			// Shifts East by 360 so the midpoint lies across the antimeridian, then folds it back
			// into range. Example: West 170, East -170 gives (170 - 170 + 360) / 2 = 180; West
			// 160, East -170 gives 175.
			double center = (West + East + 360.0) / 2.0;
			return center > 180.0 ? center - 360.0 : center;
		}
	}

	/// <summary>
	/// Gets the latitudinal center of the coverage, in degrees.
	/// </summary>
	public double CenterLatitude => (South + North) / 2.0;

	/// <summary>
	/// Determines whether the specified longitude/latitude pair falls within this area of use.
	/// </summary>
	/// <param name="longitude">Longitude in decimal degrees (180W to 180E).</param>
	/// <param name="latitude">Latitude in decimal degrees (90S to 90N).</param>
	/// <returns>True if the point lies within the bounds; otherwise, false.</returns>
	public bool Contains( double longitude, double latitude )
	{
		// Latitude bounds are inclusive and never wrap, so a point on South or North counts as
		// inside.
		if (latitude < South || latitude > North)
		{
			return false;
		}

		// Inclusive on both edges; in the wrapped case below a point matches if it lies on either
		// side of the meridian, e.g. West 170, East -170 contains 175 and -175 but not 0.
		if (West <= East)
		{
			return longitude >= West && longitude <= East;
		}

		// Wraps the antimeridian (180th meridian)
		return longitude >= West || longitude <= East;
	}
}
