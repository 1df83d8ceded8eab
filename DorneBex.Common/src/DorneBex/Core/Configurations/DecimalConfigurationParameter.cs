/*
 * A numeric entry parameter for a double value, with bounds, step increment, tolerance, format
 * string and metric or imperial units; it is shown as a slider by default. The Value setter clamps
 * to the range from MinValue to MaxValue, but the constructor writes the backing field directly,
 * so the initial value is not clamped.
 */
using DorneBex.Core.Units;

namespace DorneBex.Core.Configurations
{
    public class DecimalConfigurationParameter : ConfigurationParameter
    {
        private double _value;

        public DecimalConfigurationParameter(DeviceConfiguration parent, double value = 0, string displayName = null, string description = null, double epsilon = double.Epsilon)
            : base(parent, ConfigurationParameterType.DecimalEntry)
        {
            DisplayName = displayName;
            Description = description;
            // MaxValue defaults to int.MaxValue and MinValue stays 0, so setting Value to -3 later
            // stores 0.
            MaxValue = int.MaxValue;
            _value = value;
            Epsilon = epsilon;
            Increment = 1.0;

            DisplayAsSlider = true;
        }

        public bool DisplayAsSlider { get; set; }

        public double Epsilon { get; set; }

        public Unit ImperialUnits { get; set; }

        public double Increment { get; set; }

        public double MaxValue { get; set; }

        /// <summary>
        /// Used to set how these units should display i.e. Hertz
        /// </summary>
        public Unit MetricUnits { get; set; }

        public double MinValue { get; set; }

        public string StringFormat { get; set; }

        public double Value
        {
            get => _value;
            set
            {
                // The maximum is applied before the minimum, so if MinValue exceeds MaxValue,
                // every value ends up as MinValue.
                if (value > MaxValue)
                {
                    value = MaxValue;
                }

                if (value < MinValue)
                {
                    value = MinValue;
                }

                _value = value;
            }
        }
    }
}
