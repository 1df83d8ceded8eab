/*
 * Authorities an SRID can come from. Unknown is zero, so it is the default value.
 */
namespace DorneBex.Gis.CoordinateSystems;

public enum SpatialReferenceAuthority
{
	Unknown = 0,
	Epsg = 1,
	Esri = 2,
	UserDefined = 3
}
