using System;
using System.Globalization;

namespace ELBELIA.Devices.DeviceProperties
{
    public partial class DecimalValueFormatter
    {
        /// <summary>
        /// Significant figures 3 gives "1.23" for 1.2345 and "123" for 123.45. Only Units.English
        /// selects the imperial figures; every other unit system uses the metric ones.
        /// </summary>
        private string GetSignificantFiguresString(double value, Units units)
        {
            var figures = (units == Units.English) ? ImperialSignificantFigures : MetricSignificantFigures;
            if (value == 0 || figures <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return value.ToString(CultureInfo.CurrentCulture);
            }

            var magnitude = (int)Math.Floor(Math.Log10(Math.Abs(value)));
            var decimals = Math.Max(0, figures - 1 - magnitude);
            var scale = Math.Pow(10, magnitude - figures + 1);
            var rounded = Math.Round(value / scale) * scale;
            var c = ShowTrailingZeroes ? '0' : '#';

            return rounded.ToString(decimals > 0 ? "0." + new String(c, decimals) : "0", CultureInfo.CurrentCulture);
        }
    }
}
