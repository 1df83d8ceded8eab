/*
 * Turns numbers into display strings and back, with separate precision and significant-figure
 * settings for metric and imperial units. GetValueAsString picks one format in a fixed order. An
 * explicit FormatString comes first, then significant-figure formatting, then a fixed count of
 * decimal places chosen by the unit system. Parsing and all output use the current culture, while
 * the incoming object is converted to double with the invariant culture.
 */
using System;
using System.Globalization;

namespace ELBELIA.Devices.DeviceProperties
{
    public partial class DecimalValueFormatter : IDevicePropertyValueFormatter
    {
        /// <summary>
        /// Uses the same figures and precision for both unit systems.
        /// </summary>
        public DecimalValueFormatter(int significantFigures, int precision)
            : this(significantFigures, precision, significantFigures, precision)
        {
        }

        public DecimalValueFormatter(
            int metricSignificantFigures,
            int metricPrecision,
            int standardSignificantFigures,
            int standardPrecision)
        {
            MetricSignificantFigures = metricSignificantFigures;
            MetricPrecision = metricPrecision;
            // The constructor's "standard" arguments are stored as the imperial settings.
            ImperialSignificantFigures = standardSignificantFigures;
            ImperialPrecision = standardPrecision;

            // Both thresholds start at 1.
            ImperialPrecisionThreshold = 1;
            MetricPrecisionThreshold = 1;
        }

        public string FormatString { get; set; }

        public int ImperialPrecision { get; }

        public int ImperialPrecisionThreshold { get; set; }

        public int ImperialSignificantFigures { get; }

        public int MetricPrecision { get; }

        public int MetricPrecisionThreshold { get; set; }

        public int MetricSignificantFigures { get; }

        public bool ShowTrailingZeroes { get; set; }

        public bool UseSignificantFigures { get; set; }

        public string GetValueAsString(object value, Units units)
        {
            var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);

            // A non-empty FormatString takes priority and overrides both UseSignificantFigures and
            // the precision settings.
            if (!String.IsNullOrEmpty(FormatString))
            {
                return d.ToString(FormatString, CultureInfo.CurrentCulture);
            }
            if (UseSignificantFigures)
            {
                return GetSignificantFiguresString(d, units);
            }

            return GetPrecisionString(d, units);
        }

        public object GetValueFromString(string value)
        {
            // Parses with the current culture, so it reads the strings this class writes out with
            // that same culture.
            return double.Parse(value, CultureInfo.CurrentCulture);
        }

        private string GetPrecisionString(double value, Units units)
        {
            // Picks the custom-format placeholder. '0' always prints the digit, and '#' drops
            // trailing zeros. For example, with precision 3, the value 2.5 becomes "2.500" or
            // "2.5".
            var c = ShowTrailingZeroes ? '0' : '#';
            // Only Units.English selects the imperial precision, and every other unit value uses
            // the metric precision.
            var precision = (units == Units.English) ? ImperialPrecision : MetricPrecision;

            return value.ToString("0." + new String(c, precision), CultureInfo.CurrentCulture);
        }
    }
}
