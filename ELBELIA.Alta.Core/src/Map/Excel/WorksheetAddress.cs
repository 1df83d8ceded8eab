/*
 * Represents a worksheet range as two corner cells, From and To, parsed from text split on a colon
 * (for example "B2:D5") or from a single cell. The corner properties normalize the two ends, so
 * either order of From and To gives the same rectangle. Address rebuilds the text, and equality
 * and hashing compare the corners in their stored order.
 */
using System;

namespace ELBELIA.Alta.Map.Excel
{
    public struct WorksheetAddress : IEquatable<WorksheetAddress>
    {
        private CellLocation _from;
        private CellLocation _to;

        /// <summary>
        /// address must not be null, because Contains is called on it directly.
        /// </summary>
        public WorksheetAddress(string address)
        {
            // Only the first two colon-separated parts are used; text with no colon gives a
            // one-cell range with both corners equal.
            if (address.Contains(":"))
            {
                var split = address.Split(':');
                _from = new CellLocation(split[0]);
                _to = new CellLocation(split[1]);
            }
            else
            {
                _from = new CellLocation(address);
                _to = new CellLocation(address);
            }
        }

        public WorksheetAddress(CellLocation location)
        {
            _from = location;
            _to = location;
        }

        public CellLocation From { get => _from; set => _from = value; }

        public CellLocation To { get => _to; set => _to = value; }

        public CellLocation BottomLeft
        {
            get
            {
                // If either corner has no address, the range counts as unset and From is returned
                // unchanged; the other corner properties follow the same rule.
                if (string.IsNullOrEmpty(_from.Address) || string.IsNullOrEmpty(_to.Address))
                {
                    return _from;
                }
                // This takes the larger row and the smaller column. For example, From at row 2,
                // column 4 and To at row 5, column 2 give row 5, column 2.
                var row = _from.Row > _to.Row ? _from.Row : _to.Row;
                var column = _from.Column < _to.Column ? _from.Column : _to.Column;
                return new CellLocation(row, column);
            }
        }

        /// <summary>
        /// This is the row just below the range: with rows 2 and 5 it is 6. NextColumn is likewise
        /// one past the rightmost column.
        /// </summary>
        public int NextRow => BottomLeft.Row+1;

        public int NextColumn => BottomRight.Column+1;

        public CellLocation TopRight
        {
            get
            {
                if (string.IsNullOrEmpty(_from.Address) || string.IsNullOrEmpty(_to.Address))
                {
                    return _from;
                }
                var row = _from.Row < _to.Row ? _from.Row : _to.Row;
                var column = _from.Column > _to.Column ? _from.Column : _to.Column;
                return new CellLocation(row, column);
            }
        }

        public CellLocation TopLeft
        {
            get
            {
                if (string.IsNullOrEmpty(_from.Address) || string.IsNullOrEmpty(_to.Address))
                {
                    return _from;
                }

                var row = _from.Row < _to.Row ? _from.Row : _to.Row;
                var column = _from.Column < _to.Column ? _from.Column : _to.Column;
                return new CellLocation(row, column);
            }
        }

        public CellLocation BottomRight
        {
            get
            {
                if (string.IsNullOrEmpty(_from.Address) || string.IsNullOrEmpty(_to.Address))
                {
                    return _from;
                }
                var row = _from.Row > _to.Row ? _from.Row : _to.Row;
                var column = _from.Column > _to.Column ? _from.Column : _to.Column;
                return new CellLocation(row, column);
            }
        }

        public string Address
        {
            get
            {
                // The getter returns null when either corner lacks an address; when From equals
                // To, only one address is returned instead of a repeated pair.
                if (!(string.IsNullOrEmpty(_from.Address) || string.IsNullOrEmpty(_to.Address)))
                {
                    return _from == _to ? _from.Address : _from.Address + ":" + _to.Address;
                }
                return null;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    // Setting null or empty clears both corners' addresses, which the corner
                    // getters and Address then treat as unset.
                    _from.Address = null;
                    _to.Address = null;
                    return;
                }

                if (value.Contains(":"))
                {
                    var split = value.Split(':');
                    _from.Address = split[0];
                    _to.Address = split[1];
                }
                else
                {
                    _from.Address = value;
                    _to.Address = value;
                }
            }
        }

        /// <summary>
        /// Corners are compared in order, so "B2:D5" and "D5:B2" are unequal even though their
        /// corner properties describe the same rectangle.
        /// </summary>
        public bool Equals(WorksheetAddress other) => @From.Equals(other.From) && To.Equals(other.To);

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (obj is WorksheetAddress address)
            {
                return Equals(address);
            }
            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying From's hash by 397 before the XOR makes swapped corners usually hash
                // differently, which matches the order-sensitive Equals.
                return  (From.GetHashCode()*397) ^ To.GetHashCode();
            }
        }

        public static bool operator ==(WorksheetAddress left, WorksheetAddress right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(WorksheetAddress left, WorksheetAddress right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Returns null for an unset range, as Address does.
        /// </summary>
        public override string ToString() => Address;
    }
}
