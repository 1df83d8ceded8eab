/*
 * Fallback validator that accepts any value, turning it into a string when the expected type is
 * string. Validation only forwards the value, cast to bool, to any OnValidateReceived subscribers.
 */
using System;

namespace ELBELIA.Devices.DeviceProperties
{
    public class DefaultPropertyValueValidator : DevicePropertyValueValidator
    {
        public DefaultPropertyValueValidator(Type valueType)
            : base(valueType)
        {
        }

        public override object Coerce(object value)
        {
            // Only string-typed properties are converted. Every other value is returned as is.
            if (ValueType == typeof(string))
            {
                return Convert.ToString(value);
            }

            return value;
        }

        public event EventHandler<bool> OnValidateReceived;

        protected override void ValidateValue(object value)
        {
            // The value is cast to bool only when a handler is attached, so with subscribers
            // present the value must be a boxed bool.
            if (OnValidateReceived != null)
            {
                OnValidateReceived(this, (bool)value);
            }
        }
    }
}
