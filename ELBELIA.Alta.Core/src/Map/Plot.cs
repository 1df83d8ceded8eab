/*
 * Represents a map location as a main position plus an optional sub position, and compares plots
 * by value on those two alone. Latitude, longitude and status can change freely and play no part
 * in equality or hashing. A missing sub position is stored as PlotPosition.Empty, and Key packs
 * both positions into a PlotKey.
 */
using System;

namespace ELBELIA.Alta.Map
{
    ///<summary>
    ///  A location on the map.  Replaces 'Point'
    ///</summary>
    public class Plot
    {
        public PlotPosition Position { get; }

        public PlotPosition SubPosition { get; }

        /// <summary>
        /// A new PlotKey is built on each read. An Empty sub position yields a sub-range and
        /// sub-row of 0.
        /// </summary>
        public PlotKey Key => new PlotKey(Position, SubPosition);

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public PlotStatus Status { get; set; }

        public Plot(int range, int row)
        {
            Position = new PlotPosition(range, row);
            SubPosition = PlotPosition.Empty;
        }

        public Plot(PlotPosition position)
        {
            if (position == null)
            {
                throw new ArgumentNullException("position");
            }
            Position = position;
            SubPosition = PlotPosition.Empty;
        }

        public Plot(PlotPosition position, PlotPosition subPosition)
        {
            if (position == null)
            {
                throw new ArgumentNullException("position");
            }
            if (subPosition == null)
            {
                throw new ArgumentNullException("subPosition");
            }
            Position = position;
            SubPosition = subPosition;
        }

        public Plot(int range, int row, int subRange, int subRow)
        {
            Position = new PlotPosition(range, row);
            // -1 in either sub value means there is no sub position, so (5, 3, -1, 2) still gets
            // Empty.
            if (subRange == -1 || subRow == -1)
            {
                SubPosition = PlotPosition.Empty;
            }
            else
            {
                SubPosition = new PlotPosition(subRange, subRow);
            }
        }

        public Plot(PlotKey plotKey)
        {
            if (plotKey == null)
            {
                throw new ArgumentNullException("plotKey");
            }
            Position = new PlotPosition(plotKey.PlotRange, plotKey.PlotRow);
            // A key built without sub values holds 0 and 0 rather than -1, so it produces new
            // PlotPosition(0, 0), which equals Empty by value.
            if (plotKey.PlotSubRange == -1 || plotKey.PlotSubRow == -1)
            {
                SubPosition = PlotPosition.Empty;
            }
            else
            {
                SubPosition = new PlotPosition(plotKey.PlotSubRange, plotKey.PlotSubRow);
            }
        }

        public static bool operator ==(Plot left, Plot right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Plot left, Plot right)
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
            // The exact-type check means an instance of a derived class is never equal to a Plot.
            if (obj.GetType() != typeof(Plot))
            {
                return false;
            }
            return Equals((Plot)obj);
        }

        public bool Equals(Plot other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(other.Position, Position) && Equals(other.SubPosition, SubPosition);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply by 397 wrap on overflow instead of throwing. Equal
                // plots hash alike because PlotPosition hashes by range and row.
                return ((Position != null ? Position.GetHashCode() : 0) * 397) ^ (SubPosition != null ? SubPosition.GetHashCode() : 0);
            }
        }
    }
}
