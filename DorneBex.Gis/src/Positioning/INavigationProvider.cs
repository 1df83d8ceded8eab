using DorneBex.Gis.Geometry;

namespace DorneBex.Gis.Positioning;

/// <summary>
/// WIP Interface for units of work that are navigated from waypoint to waypoint
/// </summary>
public interface INavigationProvider: IDisposable
{
    /// <summary>
    /// Waypoint members describe the current position in the sequence.
    /// </summary>
    Point3D CurrentWaypoint { get; }
    int CurrentWaypointNumber { get; }
    int TotalWaypoints { get; }
    
    /// <summary>
    /// MoveToNextWaypoint
    /// </summary>
    bool MoveToNextWaypoint();
}
