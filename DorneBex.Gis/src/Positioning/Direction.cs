/*
 * Compass directions 0 to 3, then Unknown at 4.
 */
namespace DorneBex.Gis.Positioning;

public enum Direction
{
    North = 0,
    East,
    South,
    West,
    Unknown
}
