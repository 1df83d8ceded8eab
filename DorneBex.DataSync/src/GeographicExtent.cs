/*
 * Latitude/longitude bounding box whose four edges are clamped to valid degree ranges whenever
 * they are set.
 */
namespace DorneBex.DataSync;

public record GeographicExtent
{
    private readonly double _north, _south, _east, _west;

    public GeographicExtent()
    {
    }

    /// <summary>
    /// Sorts each pair so South ≤ North and West ≤ East; e.g. (10, 50, -5, 20) gives South -5,
    /// North 10, West 20, East 50.
    /// </summary>
    public GeographicExtent(double south, double west, double north, double east)
    {
        South = Math.Min(south, north);
        West = Math.Min(east, west);
        North = Math.Max(south, north);
        East = Math.Max(east, west);
    }

    public GeographicExtent(GeographicExtent extent)
    {
        South = extent.South;
        West = extent.West;
        North = extent.North;
        East = extent.East;
    }

    public double East
    {
        get => _east;
        // Out-of-range values are clamped, not wrapped, so 190 becomes 180.
        init => _east = Math.Clamp(value, -180, 180);
    }

    public double North
    {
        get => _north;
        init => _north = Math.Clamp(value, -90, 90);
    }

    public double South
    {
        get => _south;
        init => _south = Math.Clamp(value, -90, 90);
    }

    public double West
    {
        get => _west;
        init => _west = Math.Clamp(value, -180, 180);
    }
}
