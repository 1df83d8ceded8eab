using ELBELIA.Devices.DeviceProperties;
using DorneBex.Wpf;
using DorneBex.Wpf.Controls.LinearGauge;

namespace ELBELIA.Devices.HSeriesGG.ViewModels
{
    /// <summary>
    /// Converts the double value of our <see cref="IDeviceProperty"/> into it's
    /// string representation for display purposes ON the <see cref="LinearGauge"/>
    /// (not in the gauge tooltip)
    /// </summary>
    internal class DisplayConverter : ILinearGaugeDisplayConverter
    {
        private readonly IDeviceProperty _property;

        /// <summary>Display Converter</summary>
        public DisplayConverter(IDeviceProperty property)
        {
            _property = property;
        }

        public string Convert(IWinView sender, double value)
        {
            // Built anew on every call. The arguments (1, 1) fix the decimal formatting, and
            // trailing zeroes are kept so gauge labels keep a steady width.
            var formatter = new DecimalValueFormatter(1, 1)
            {
                ShowTrailingZeroes = true
            };

            // The value is taken in the property's own units and converted to the user's display
            // units before formatting; with no property (no grain gage was active) it is formatted
            // unconverted.
            return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                formatter,
                _property?.DevicePropertyUnits,
                value);
        }
    }
}
