/*
 * An integer-entry parameter with a step size and metric and imperial units. Assigning Value
 * clamps it into [MinValue, MaxValue].
 */
using DorneBex.Core.Units;

namespace DorneBex.Gis.Devices.Configurations
{
    public class NumericConfigurationParameter : ConfigurationParameter
    {
        #region Constructors
        public NumericConfigurationParameter(int value = 0, string displayName = null, string description = null) : base(ConfigurationParameterType.NumericEntry) {
            DisplayName = displayName;
            Description = description;

            // MinValue is not set, so it stays 0. Negative assignments are clamped to 0 unless
            // MinValue is lowered; for example, setting -5 stores 0.
            MaxValue = int.MaxValue;

            // The initial value bypasses clamping, so a negative constructor argument is kept
            // until the next assignment.
            _value = value;
        }

        #endregion Constructors

        #region Properties

        public int IncrementAmount { get; set; } = 1;
        public Unit ImperialUnits { get; set; }
        public int MaxValue { get; set; }
        public Unit MetricUnits { get; set; }
        public int MinValue { get; set; }
        public int Value {
            get {
                return _value;
            }
            set {
                // The minimum is checked last, so it wins if MinValue exceeds MaxValue.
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

        #region Fields

        private int _value;

        #endregion Fields

    }
}
