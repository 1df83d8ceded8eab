/*
 * Eight AB line orientations, each naming its start and end corner.
 */
namespace DorneBex.Gis;

public enum ABLineOrientation
{
	BottomLeftToTopLeft,
	BottomLeftToBottomRight,
	TopLeftToBottomLeft,
	TopLeftToTopRight,
	TopRightToTopLeft,
	TopRightToBottomRight,
	BottomRightToTopRight,
	BottomRightToBottomLeft
}
