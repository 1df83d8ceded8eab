using DorneBex.Gis.Geometry;

namespace DorneBex.Gis.Positioning;

/// <summary>
/// A simple implementation of an INavigationProvider that has only a single way point.
/// That way point may not change.
/// </summary>
public sealed class SingleWaypointNavigationProvider(Point3D waypoint) : INavigationProvider
{
    public Point3D CurrentWaypoint { get; } = waypoint;

    public int CurrentWaypointNumber { get; } = 1;

    public int TotalWaypoints { get; } = 1;

    /// <summary>
    /// Always false, since there is no waypoint after the only one.
    /// </summary>
    public bool MoveToNextWaypoint()
    {
        return false;
    }

    /// <summary>
    /// Holds nothing that needs releasing.
    /// </summary>
    public void Dispose()
    {
    }
}
