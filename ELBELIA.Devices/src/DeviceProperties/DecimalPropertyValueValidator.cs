/*
 * Checks and clamps numbers for a device property against a minimum, a maximum and an allowed-NaN
 * flag. Values of any convertible type are first turned into a double with the invariant culture.
 * ValidateValue throws PropertyValueValidationException when a value is out of range, and each
 * bound can be inclusive or exclusive. Coerce is the forgiving path and pulls an out-of-range
 * value back onto the nearest bound.
 */
using System;
using System.Globalization;

namespace ELBELIA.Devices.DeviceProperties
{
    public class DecimalPropertyValueValidator : DevicePropertyValueValidator
    {
        /// <summary>
        /// Both bounds start out inclusive. Callers can make either one exclusive afterwards
        /// through the setters.
        /// </summary>
        public DecimalPropertyValueValidator(double minimumValue, double maximumValue, int precision)
            : base(typeof(double))
        {
            MinimumValue = minimumValue;
            MaximumValue = maximumValue;
            Precision = precision;
            MaximumIsInclusive = true;
            MinimumIsInclusive = true;
        }

        public bool AllowNan { get; set; }

        /// <summary>
        /// Gives the smallest step that the given number of decimal places can show, computed as 1
        /// / 10^Precision. For example, Precision 2 gives 0.01, and Precision 0 is special-cased to
        /// 0.
        /// </summary>
        public double Epsilon
        {
            get
            {
                if (Precision == 0)
                {
                    return 0;
                }

                return 1.0 / Math.Pow(10, Precision);
            }
        }

        public bool MaximumIsInclusive { get; set; }
        public double MaximumValue { get; }

        public bool MinimumIsInclusive { get; set; }
        public double MinimumValue { get; }

        public int Precision { get; }

        /// <summary>
        /// Clamps to the bounds and ignores the inclusive flags, so with max 10 an input of 12.5
        /// returns 10, even when the maximum is exclusive. A NaN fails both comparisons and is
        /// returned unchanged.
        /// </summary>
        public override object Coerce(object value)
        {
            var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (d < MinimumValue)
            {
                return MinimumValue;
            }

            if (d > MaximumValue)
            {
                return MaximumValue;
            }

            return d;
        }

        protected override void ValidateValue(object value)
        {
            var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // With an exclusive maximum, a value equal to MaximumValue is rejected as well. For
            // example, max 10 rejects 10 but accepts 9.99.
            if (MaximumIsInclusive)
            {
                if (d > MaximumValue)
                {
                    throw new PropertyValueValidationException(Properties.Resource.DecimalPropertyValueValidator_ValidateValue_The_value_is_greater_than_the_maximum_allowed_value_);
                }
            }
            else
            {
                if (d >= MaximumValue)
                {
                    throw new PropertyValueValidationException(Properties.Resource.DecimalPropertyValueValidator_ValidateValue_The_value_is_greater_than_the_maximum_allowed_value_);
                }
            }

            if (MinimumIsInclusive)
            {
                if (d < MinimumValue)
                {
                    throw new PropertyValueValidationException(Properties.Resource.DecimalPropertyValueValidator_ValidateValue_The_value_is_less_than_the_minimum_allowed_value_);
                }
            }
            else
            {
                if (d <= MinimumValue)
                {
                    throw new PropertyValueValidationException(Properties.Resource.DecimalPropertyValueValidator_ValidateValue_The_value_is_less_than_the_minimum_allowed_value_);
                }
            }

            // This check has to stand on its own, because NaN compares false against both bounds
            // and so passes every range test above.
            if (!AllowNan && Double.IsNaN(d))
            {
                throw new PropertyValueValidationException("The value NaN is invalid.");
            }
        }
    }
}
