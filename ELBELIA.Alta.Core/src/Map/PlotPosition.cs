using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Map
{
    ///<summary>
    ///  Describes a position on the map.  Replaces 'Location.'  The numbering of the Range and Row members
    ///  of this class are LOGICAL LOCATIONS on the map and DON'T NECESSARILY correspond to the physical 
    ///  location on the actual field.
    ///</summary>
    /// <remarks>
    /// To avoid confusion between logical physical values when reading and maintaing code, developers should refer to 
    /// the logical locations ("positions" when referring to PlotPosition class instances) as "Display" values and
    /// the physical locations as "Physical" values.
    /// For example: from the field, the user can determine the physical location of a plot in order to navigate 
    /// to that plot.  This physical location will not correspond to the "Display" values in the map.
    /// </remarks>
    public class PlotPosition
    {
        public PlotPosition(int range, int row)
        {
            Range = range;
            Row = row;
        }

        /// <summary>
        /// Shared (0,0) instance for "no sub-position". The object initializer writes the backing
        /// fields directly, after the constructor has set 1,1.
        /// </summary>
        public static PlotPosition Empty
        {
            get
            {
                if(_empty == null)
                {
                    _empty = new PlotPosition(1,1)
                             {
                                 _range = 0,
                                 _row = 0
                             };
                }

                return _empty;
            }
        }

        public int Range
        {
            get { return _range; }
            private set
            {
                // Zero is allowed here despite the resource name. Only negative values throw.
                if (value < 0)
                {
                    throw new PlotPositionRangeException(Resource.ZeroOrNegativeNumberError);
                }
                _range = value;
            }
        }

        public int Row
        {
            get { return _row; }
            private set
            {
                if (value < 0)
                {
                    throw new PlotPositionRowException(Resource.ZeroOrNegativeNumberError);
                }
                _row = value;
            }
        }

        public static bool operator ==(PlotPosition left, PlotPosition right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(PlotPosition left, PlotPosition right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(PlotPosition)) return false;
            return Equals((PlotPosition)obj);
        }

        public bool Equals(PlotPosition other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Compares the backing fields so that Empty's (0,0) also compares by value.
            return other._range == _range && other._row == _row;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (_range * 397) ^ _row;
            }
        }

        public string ToDisplay(Storage.Map.IMapStorageAccess mapStorageAccess)
        {
            var displayPosition = mapStorageAccess.PlotDisplayConverter.CalculateDisplayPosition(this);
            string displayValue = displayPosition != null ? displayPosition.ToString() : null;
            // Same filler rule as CalculateDisplayStringPosition, with a literal "x" and the map
            // type taken from the storage context.
            if (mapStorageAccess.MapContext.MapType == MapType.FourRow && Row % 2 == 0)
            {
                displayValue += "x";
            }

            return displayValue;
        }

        public override string ToString()
        {
            return Range.ToString() + ", " + Row.ToString();
        }

        #region class variables
        private static PlotPosition _empty;
        private int _range;
        private int _row;
        #endregion
    }
}
