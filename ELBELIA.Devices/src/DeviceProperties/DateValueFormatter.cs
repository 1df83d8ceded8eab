/*
 * Formats DateTime property values as text, with an optional custom format, and parses them back;
 * both directions use the current culture and ignore units.
 */
namespace ELBELIA.Devices.DeviceProperties
{
    using System;
    using System.Globalization;

    public class DateValueFormatter : IDevicePropertyValueFormatter
    {
        public string DateFormat { get; set; }

        public string GetValueAsString(object value, Units units)
        {
            DateTime date;

            if (value is DateTime time)
            {
                date = time;
            }
            else
            {
                throw new ArgumentException("The value is not an date time.");
            }

            // An empty or null DateFormat falls back to the culture's general date and time
            // format.
            return string.IsNullOrEmpty(DateFormat) ?
                date.ToString(CultureInfo.CurrentCulture) :
                date.ToString(DateFormat, CultureInfo.CurrentCulture);
        }

        public object GetValueFromString(string value)
        {
            // Parsing needs DateFormat to be set, and the text must match it exactly.
            return DateTime.ParseExact(value, DateFormat, CultureInfo.CurrentCulture);
        }
    }
}
