/*
 * Steps through a fixed list of waypoints in order, starting at the first. MoveToNextWaypoint
 * advances until the last waypoint and then returns false, leaving the current waypoint unchanged.
 */
using System.Collections.Generic;
using DorneBex.Gis.Geometry;

namespace DorneBex.Gis.Positioning
{
    public sealed class MultiWaypointNavigationProvider : INavigationProvider
    {
        private readonly IList<Point3D> _waypoints;

        public MultiWaypointNavigationProvider( params Point3D[] waypoints )
        {
            // The array is kept as passed, while TotalWaypoints is fixed here.
            _waypoints = waypoints;
            _currentIndex = 0;
            // Reading index 0 requires at least one waypoint.
            CurrentWaypoint = _waypoints[_currentIndex];
            TotalWaypoints = waypoints.Length;
        }

        public MultiWaypointNavigationProvider( IList<Point3D> waypoints )
        {
            _waypoints = waypoints;
            _currentIndex = 0;
            CurrentWaypoint = _waypoints[_currentIndex];
            TotalWaypoints = waypoints.Count;
        }

        private int _currentIndex;

        public Point3D CurrentWaypoint { get; private set; }

        /// <summary>
        /// One-based, so the first waypoint is number 1.
        /// </summary>
        public int CurrentWaypointNumber => _currentIndex + 1;

        public int TotalWaypoints { get; }

        public void Dispose()
        {
        }

        public bool MoveToNextWaypoint()
        {
            if( (_currentIndex + 1) < _waypoints.Count )
            {
                CurrentWaypoint = _waypoints[++_currentIndex];
                return true;
            }

            return false;
        }
    }
}
