/*
 * Carries a request to move to a NavPosition, which pairs a plot with a sub-plot and compares by
 * value: two positions are equal when both parts are equal, and a null part matches only null.
 */
using System;

namespace ELBELIA.Alta.Navigation
{
    public class NavigatorMoveRequestEventArgs(NavPosition position) : EventArgs
    {
        public NavPosition NavPosition { get; } = position;
    }

    public class NavPosition
    {
        public NavPosition(ELBELIA.Alta.Map.PlotPosition plotPosition, ELBELIA.Alta.Map.PlotPosition subPlotPosition)
        {
            Plot = plotPosition;
            SubPlot = subPlotPosition;
        }

        public ELBELIA.Alta.Map.PlotPosition Plot { get; }
        public ELBELIA.Alta.Map.PlotPosition SubPlot { get; }

        /// <summary>
        /// Routes through static object.Equals, which handles nulls before calling the override
        /// below.
        /// </summary>
        public static bool operator ==(NavPosition left, NavPosition right) => Equals(left, right);

        public static bool operator !=(NavPosition left, NavPosition right) => !Equals(left, right);

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact type, so an instance of a derived class is never equal to a
            // NavPosition.
            if (obj.GetType() != typeof(NavPosition))
            {
                return false;
            }

            return Equals((NavPosition)obj);
        }

        public bool Equals(NavPosition other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(other.Plot, Plot) &&
                   Equals(other.SubPlot, SubPlot);
        }

        /// <summary>
        /// Combines both hashes with the multiplier 397; a null part contributes 0, matching the
        /// null handling in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((Plot is not null ? Plot.GetHashCode() : 0) * 397) ^
                       (SubPlot is not null ? SubPlot.GetHashCode() : 0);
            }
        }
    }
}
