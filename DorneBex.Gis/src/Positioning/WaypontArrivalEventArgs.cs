/*
 * Event data carrying the reached waypoint, the next waypoint and its number, and the total
 * waypoint count, all fixed at construction.
 */
using System;
using DorneBex.Gis.Geometry;

namespace DorneBex.Gis.Positioning;

public class WaypontArrivalEventArgs(Point3D wayPoint, Point3D nextWayPoint, int totalWaypoints, int nextWaypointNumber) : EventArgs
{
    public Point3D NextWayPoint { get; } = nextWayPoint;

    public int NextWaypointNumber { get; } = nextWaypointNumber;

    public int TotalWaypoints { get; } = totalWaypoints;

    public Point3D WayPoint { get; } = wayPoint;
}
