/*
 * Converts between a bool and two display strings supplied by the caller, in both directions; the
 * unit argument plays no part.
 */
using System;
using ELBELIA.Devices.DeviceProperties;


namespace ELBELIA.Devices.VCG.DeviceProperties
{
    internal class BooleanFormatter : IDevicePropertyValueFormatter
    {
        private readonly string _falseValue;
        private readonly string _trueValue;

        public BooleanFormatter(string trueValue, string falseValue)
        {
            _trueValue = trueValue;
            _falseValue = falseValue;
        }

        public string GetValueAsString(object value, Units unit)
        {
            // Anything that is not a boxed bool, including null, throws.
            var booleanValue = value is bool
                                   ? (bool)value
                                   : throw new ArgumentException("Value must be boolean type.");
            return booleanValue ? _trueValue : _falseValue;
        }

        public object GetValueFromString(string value)
        {
            // The comparison is ordinal and ignores case. The true string is checked first, so if
            // both strings are equal ignoring case, parsing always yields true.
            if (string.Compare(value, _trueValue, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
            if (string.Compare(value, _falseValue, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return false;
            }
            // Input that matches neither string throws instead of defaulting.
            throw new ArgumentException("Value does not match true or false string.");
        }
    }
}
