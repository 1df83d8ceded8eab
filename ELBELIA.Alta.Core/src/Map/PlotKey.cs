/*
 * Holds a plot's range, row, sub-range and sub-row as four settable integers, and gives value
 * equality and a hash over all four. Plot.Key produces these keys. Because every field in the hash
 * can be set, a key must not change while it sits in a hashed collection.
 */
using System;
using System.Globalization;

namespace ELBELIA.Alta.Map
{
    public class PlotKey
    {
        /// <summary>
        /// This constructor leaves the sub-range and sub-row at their default of 0.
        /// </summary>
        public PlotKey(int range, int row)
        {
            PlotRange = range;
            PlotRow = row;
        }

        public PlotKey(PlotPosition position)
        {
            if (position == null)
            {
                throw new ArgumentNullException("position");
            }
            PlotRange = position.Range;
            PlotRow = position.Row;
        }

        public PlotKey(int range, int row, int subRange, int subRow)
            : this(range, row)
        {
            PlotSubRange = subRange;
            PlotSubRow = subRow;
        }

        public PlotKey(PlotPosition position, PlotPosition subPosition)
            : this(position)
        {
            if (subPosition == null)
            {
                throw new ArgumentNullException("subPosition");
            }
            PlotSubRange = subPosition.Range;
            PlotSubRow = subPosition.Row;
        }

        /// <summary>
        /// Copies only the plot's main position and leaves the sub fields at 0; a null plot throws
        /// NullReferenceException.
        /// </summary>
        public PlotKey(Plot plot)
        {
            PlotRange = plot.Position.Range;
            PlotRow = plot.Position.Row;
        }

        public int PlotRange { get; set; }

        public int PlotRow { get; set; }

        public int PlotSubRange { get; set; }

        public int PlotSubRow { get; set; }

        public static bool operator ==(PlotKey left, PlotKey right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(PlotKey left, PlotKey right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(PlotKey))
            {
                return false;
            }
            return Equals((PlotKey)obj);
        }

        /// <summary>
        /// All four fields must match, so a key with sub values 0,0 differs from one with -1,-1.
        /// </summary>
        public bool Equals(PlotKey other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.PlotRange == PlotRange &&
                   other.PlotRow == PlotRow &&
                   other.PlotSubRange == PlotSubRange &&
                   other.PlotSubRow == PlotSubRow;
        }

        /// <summary>
        /// Folds the four fields together with a 397 multiplier; unchecked lets overflow wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = PlotRange;
                result = (result * 397) ^ PlotRow;
                result = (result * 397) ^ PlotSubRange;
                result = (result * 397) ^ PlotSubRow;
                return result;
            }
        }

        public override string ToString()
        {
            // Invariant culture keeps the output the same across locales, for example "5, 3,  sub:
            // 0,0".
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1},  sub: {2},{3}", PlotRange, PlotRow, PlotSubRange, PlotSubRow);
        }
    }
}
