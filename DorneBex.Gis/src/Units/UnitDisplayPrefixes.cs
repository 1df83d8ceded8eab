/*
 * Label prefixes for distance, area and perimeter; each ends in a colon and a space, ready for a
 * value.
 */
namespace DorneBex.Gis.Units;

public static class UnitDisplayPrefixes
{
    public const string DistanceDefaultPrefix = "distance: ";
    public const string AreaDefaultPrefix = "area: ";
    public const string PerimeterDefaultPrefix = "perimeter: ";
}
