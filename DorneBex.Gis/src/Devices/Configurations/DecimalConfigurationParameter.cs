/*
 * A decimal-entry parameter that carries metric and imperial units. Assigning Value clamps it into
 * [MinValue, MaxValue], which defaults to the whole double range.
 */
using DorneBex.Core.Units;

namespace DorneBex.Gis.Devices.Configurations
{
    public class DecimalConfigurationParameter : ConfigurationParameter
    {
        #region Constructors
        public DecimalConfigurationParameter(double value = 0, string displayName = null, string description = null) : base(ConfigurationParameterType.DecimalEntry) {
            DisplayName = displayName;
            Description = description;

            MinValue = double.MinValue;
            MaxValue = double.MaxValue;

            // The initial value is written to the field directly and is not clamped; with the
            // default bounds this makes no difference.
            _value = value;
        }
        #endregion

        #region Fields

        private double _value;

        #endregion Fields

        #region Properties

        public Unit ImperialUnits { get; set; }
        public double MaxValue { get; set; }
        public Unit MetricUnits { get; set; }
        public double MinValue { get; set; }
        public double Value {
            get {
                return _value;
            }
            set {
                // Example: with MinValue 0 and MaxValue 10, setting 12 stores 10 and setting -3
                // stores 0. The minimum is checked last, so it wins if MinValue exceeds MaxValue.
                // NaN fails both comparisons and is stored as is.
                if (value > MaxValue) {
                    value = MaxValue;
                }
                if (value < MinValue) {
                    value = MinValue;
                }
                _value = value;
            }
        }
        #endregion Properties
    }
}
