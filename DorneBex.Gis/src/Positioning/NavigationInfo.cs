/*
 * Holds navigation state for one update. The last-known course, bearing and distance are fixed at
 * construction. It also carries settable current and previous positions, calculated values, moving
 * averages of bearing and course, and a flag for being inside the waypoint threshold.
 */
using DorneBex.Gis.Units;

namespace DorneBex.Gis.Positioning
{
    public class NavigationInfo
    {
        public NavigationInfo( double? lastKnownCourse,
                               double? lastKnownRelativeBearing,
                               GeoDistance? lastKnownDistanceToWaypoint )
        {
            LastKnownCourse = lastKnownCourse;
            // The relative bearing argument becomes LastKnownBearingToWaypoint.
            LastKnownBearingToWaypoint = lastKnownRelativeBearing;
            LastKnownDistanceToWaypoint = lastKnownDistanceToWaypoint;
        }

        public AngularMovingAverage BearingToWaypointAverage { get; set; }

        public AngularMovingAverage CourseOverGroundAverage { get; set; }

        public GnssPosition CurrentPosition { get; set; }

        public bool InWaypointThreshold { get; set; }

        public double? LastCalculatedBearingToWaypoint { get; set; }

        public double? LastCalculatedCourse { get; set; }

        public double? LastKnownBearingToWaypoint { get; }

        public double? LastKnownCourse { get; }

        public GeoDistance? LastKnownDistanceToWaypoint { get; }

        public GnssPosition PreviousPosition { get; set; }
    }
}
