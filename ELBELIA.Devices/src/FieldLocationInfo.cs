/*
 * Immutable record of a field position: a map name, physical and display range and row pairs, and
 * optional coordinates, all fixed at construction.
 */
namespace ELBELIA.Devices;

public class FieldLocationInfo
{
    public FieldLocationInfo(string map, int physicalRange, int physicalRow, int displayRange, int displayRow)
    {
        Map = map;
        PhysicalRange = physicalRange;
        PhysicalRow = physicalRow;
        DisplayRange = displayRange;
        DisplayRow = displayRow;
    }

    public FieldLocationInfo(string map, int physicalRange, int physicalRow, int displayRange, int displayRow, double? latitude, double? longitude)
    {
        Map = map;
        PhysicalRange = physicalRange;
        PhysicalRow = physicalRow;
        DisplayRange = displayRange;
        DisplayRow = displayRow;
        Latitude = latitude;
        Longitude = longitude;
    }

    /// <summary>
    /// Latitude and Longitude are null when built through the five-argument constructor, so readers
    /// must allow for missing coordinates.
    /// </summary>
    public double? Latitude { get; }
    public double? Longitude { get; }
    public string Map { get; }
    public int PhysicalRange { get; }
    public int PhysicalRow { get; }
    public int DisplayRange { get; }
    public int DisplayRow { get; }
}
