using System.Xml.Serialization;

namespace DorneBex.Core.Units
{
    /// <summary>
    /// A value paired with its unit; equality tolerates unit conversion and tiny numeric
    /// differences.
    /// </summary>
    public struct UnitValue(object value, Unit units) : IEquatable<UnitValue>
    {
        /// <summary>
        /// Tolerance for near-equal numbers; it is public and mutable, so changing it affects every
        /// comparison made afterwards.
        /// </summary>
        public static decimal CloseEnough = 0.00000000000008m;

        public static double Epsilon => Convert.ToDouble(CloseEnough);

        public Unit Units { get; } = units;

        public object Value { get; } = value;

        #region Equality

        /// <summary>
        ///     Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        ///     true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(UnitValue other)
        {
            var isEqualExact = Equals(Value, other.Value) && Equals(Units, other.Units);

            if (isEqualExact)
            {
                return true;
            }

            // Same unit: compare the values directly, with tolerance.
            if (other.Units == Units)
            {
                return TryCompareSameType(this, other);
            }
            else if (Units.CanConvert(other.Units))
            {
                try
                {
                    // Different but compatible units: convert the other value into this unit
                    // first, e.g. feet into meters, then compare.
                    var otherConverted = other.ConvertTo(Units);

                    if (otherConverted.Value is null)
                    {
                        return Value is null;
                    }

                    return TryCompareSameType(this, otherConverted);
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        public double ToDouble()
        {
            return Convert.ToDouble(Value);
        }

        public decimal ToDecimal()
        {
            return Convert.ToDecimal(Value);
        }

        private static bool TryCompareSameType(UnitValue first, UnitValue other)
        {
            var valueOne = first.Value;
            var valueTwo = other.Value;

            if (valueOne is not null && valueTwo is not null)
            {
                var aType = valueOne.GetType();
                var bType = valueTwo.GetType();

                // Mixed numeric types such as int and double are compared as decimals; a value
                // that does not convert makes them unequal.
                if (aType != bType)
                {
                    try
                    {
                        var aDec = Convert.ToDecimal(valueOne);
                        var bDec = Convert.ToDecimal(valueTwo);

                        if (aDec == bDec)
                        {
                            return true;
                        }

                        if (Math.Abs(aDec - bDec) < CloseEnough)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        return false;
                    }

                    return false;
                }

                if (valueOne.Equals(valueTwo))
                {
                    return true;
                }

                // Same type from here on; valueTwo has the same type as valueOne, so the cast
                // cannot fail.
                if (valueOne is double d1)
                {
                    return Math.Abs(d1 - (double)valueTwo) < Epsilon;
                }

                if (valueOne is decimal de1)
                {
                    return Math.Abs(de1 - (decimal)valueTwo) < CloseEnough;
                }
            }
            else
            {
                if (valueOne is null && valueTwo is null)
                {
                    return true;
                }
            }

            // Same-type values that are neither double nor decimal need exact Equals.
            return false;
        }

        public bool CanConvertTo(Unit units)
        {
            return units.CanConvert(Units);
        }

        public UnitValue ConvertTo(Unit units)
        {
            var converted = units.Convert(Value, Units);
            return new UnitValue(converted, units);
        }

        /// <summary>
        ///     Determines whether the specified <see cref="T:System.Object" /> is equal to the current
        ///     <see cref="T:System.Object" />.
        /// </summary>
        /// <returns>
        ///     true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            return obj is UnitValue && Equals((UnitValue)obj);
        }

        /// <summary>
        ///     Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        ///     A hash code for the current <see cref="System:Object" />.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes Units and Value exactly, while Equals allows tolerance and conversion, so
            // values that compare equal can still hash differently.
            unchecked
            {
                return (Units != null ? Units.GetHashCode() : 0) * 397 ^ (Value != null ? Value.GetHashCode() : 0);
            }
        }

        public static bool operator ==(UnitValue left, UnitValue right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(UnitValue left, UnitValue right)
        {
            return !left.Equals(right);
        }

        #endregion

        /// <summary>
        ///     Returns a <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
        /// </summary>
        /// <returns>
        ///     A <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
        /// </returns>
        public override string ToString()
        {
            // Value followed directly by the unit's short symbol with no space between them.
            return $"{Value}{Units.ToShortString()}";
        }
    }
}
