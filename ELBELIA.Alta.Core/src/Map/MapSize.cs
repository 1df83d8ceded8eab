/*
 * Stores a map's grid as ranges deep by rows wide, both forced positive by their setters; the
 * constructor goes through those setters, so a zero or negative dimension throws MapSizeException
 * at creation. Two sizes are equal when both dimensions match, and the hash code combines the same
 * two values.
 */
using ELBELIA.Alta.Exceptions;

namespace ELBELIA.Alta.Map
{
    public class MapSize
    {
        public static bool operator ==(MapSize left, MapSize right) => Equals(left, right);
        public static bool operator !=(MapSize left, MapSize right) => !Equals(left, right);

        private int _rangesDeep;
        private int _rowsWide;

        public MapSize(int rangesDeep, int rowsWide)
        {
            RangesDeep = rangesDeep;
            RowsWide = rowsWide;
        }

        public int RangesDeep
        {
            get => _rangesDeep;
            set
            {
                if (value <= 0)
                    throw new MapSizeException(Properties.Resource.ZeroOrNegativeNumberError);

                _rangesDeep = value;
            }
        }

        public int RowsWide
        {
            get => _rowsWide;
            set
            {
                if (value <= 0)
                    throw new MapSizeException(Properties.Resource.ZeroOrNegativeNumberError);

                _rowsWide = value;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Exact type test, so a derived type never equals a MapSize.
            if (obj.GetType() != typeof(MapSize))
                return false;

            return Equals((MapSize)obj);
        }

        public bool Equals(MapSize other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return other._rangesDeep == _rangesDeep && other._rowsWide == _rowsWide;
        }

        /// <summary>
        /// Multiplication binds before XOR. Example: 10 by 4 gives 3970 ^ 4 = 3974.
        /// </summary>
        public override int GetHashCode() => _rangesDeep * 397 ^ _rowsWide;
    }
}
