/*
 * Kinds of coordinate system: Auto, UTM, state plane or another system.
 */
namespace DorneBex.Gis;

public enum CoordinateSystemType
{
	Auto,
	Utm,
	Other,
	StatePlane
}
