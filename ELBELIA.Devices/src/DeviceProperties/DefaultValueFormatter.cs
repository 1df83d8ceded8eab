/*
 * Formats any value with its own ToString, showing null as an empty string. Parsing back from text
 * is not supported.
 */
using System;

namespace ELBELIA.Devices.DeviceProperties
{
    public class DefaultValueFormatter : IDevicePropertyValueFormatter
    {
        public string GetValueAsString(object value, Units units)
        {
            return value != null ? value.ToString() : String.Empty;
        }

        public object GetValueFromString(string value)
        {
            // Always throws, so coercion paths that round-trip through a formatter fall through to
            // their next fallback.
            throw new InvalidOperationException("Converting to a string is not supported with the generic formatter.");
        }
    }
}
