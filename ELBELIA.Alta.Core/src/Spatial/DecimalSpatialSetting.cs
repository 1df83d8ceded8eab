/*
 * Holds a numeric setting as display text in display units, checks each edit in device units, and
 * saves it through a delegate the caller supplies. The constructor converts the device value to
 * display units and rounds it; that number becomes both the shown text and the saved baseline.
 * OnValueChanged parses and validates each edit and sets HasError. Value, Reset and SaveSetting
 * then read either the text or the baseline depending on that flag. SaveSetting only calls the
 * delegate when the text differs from the baseline.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial
{
    public class DecimalSpatialSetting : SpatialSetting
    {
        private readonly IDevicePropertyValueFormatter _formatter;
        private readonly Func<DecimalSpatialSetting, Task> _saveAction;
        private readonly DevicePropertyValueValidator _validator;
        /// <summary>
        /// Baseline in display units, rounded to three decimals; Reset restores it, and Value falls
        /// back to it while the text is invalid.
        /// </summary>
        private double _savedValue;

        public DecimalSpatialSetting(
            string displayName,
            string settingName,
            DevicePropertyUnits units,
            double value,
            DevicePropertyValueValidator validator,
            IDevicePropertyValueFormatter formatter,
            Func<DecimalSpatialSetting, Task> saveAction,
            ILogger<DecimalSpatialSetting> logger) : base(settingName, logger)
        {
            _saveAction = saveAction;
            DisplayName = displayName;
            Units = units;
            _validator = validator;
            _formatter = formatter;

            DisplayUnits = DevicePropertyFormatter.ConvertToDisplayUnitsShort(units);
            // Rounding to three decimals means, for example, a converted value of 12.34567 is
            // stored and shown as 12.346.
            _savedValue = Math.Round(DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, value), 3);
            DisplayValue = Convert.ToString(_savedValue, CultureInfo.CurrentCulture);
        }

        public string DisplayUnits { get; set; }

        public DevicePropertyUnits Units { get; }

        /// <summary>
        ///     Value converted back to the device units.
        /// </summary>
        public double Value
        {
            get
            {
                // The display text may not parse while an error is flagged, so the last saved
                // value is converted back instead.
                if (HasError)
                {
                    return DevicePropertyFormatter.ConvertBackToDeviceUnits(Convert.ToDouble(_savedValue), Units);
                }

                return DevicePropertyFormatter.ConvertBackToDeviceUnits(Convert.ToDouble(DisplayValue, CultureInfo.CurrentCulture), Units);
            }
        }

        /// <inheritdoc />
        public bool Equals(DecimalSpatialSetting other)
        {
            // Two settings are equal when the base equality holds and their units match; the
            // display text and baseline take no part here.
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (!base.Equals(other))
            {
                return false;
            }

            return base.Equals(other) && Equals(other.Units, Units);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return Equals(obj as DecimalSpatialSetting);
        }

        /// <summary>
        /// Mixes the base hash with the units hash using the multiplier 397, and treats null units
        /// as 0 so the hash matches Equals.
        /// </summary>
        public override int GetHashCode() => (base.GetHashCode() * 397) ^ (Units?.GetHashCode() ?? 0);

        public override Task Reset()
        {
            DisplayValue = Convert.ToString(_savedValue, CultureInfo.CurrentCulture);
            return Task.CompletedTask;
        }

        protected override void OnValueChanged(object oldValue, object newValue)
        {
            try
            {
                if (_validator is NumericPropertyValueValidator numericValidator)
                {
                    // With a numeric validator the input must be a whole number, so text such as
                    // "2.5" fails to parse and the setting is marked as in error.
                    newValue = Convert.ToInt32(newValue, CultureInfo.CurrentCulture);
                    newValue = DevicePropertyFormatter.ConvertBackToDeviceUnits(newValue, Units);
                    _validator.Validate(newValue);
                }
                else
                {
                    newValue = Convert.ToDouble(newValue, CultureInfo.CurrentCulture);
                    newValue = DevicePropertyFormatter.ConvertBackToDeviceUnits(newValue, Units);
                    _validator.Validate(newValue);
                }
            }
            catch (Exception exception) when (exception is PropertyValueValidationException or FormatException or OverflowException)
            {
                // The logged value is whatever newValue held when the failure occurred: the raw
                // input if parsing failed, or the device-unit value if validation failed.
                Logger.LogWarning(exception, "Invalid property value for {Name}: {Value}", Name, newValue);
                HasError = true;
                return;
            }

            // Reached only when parsing, conversion and validation all succeeded, so any earlier
            // error clears.
            HasError = false;
        }

        protected override async Task<bool> SaveSetting()
        {
            if (HasError is true)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Resource.DecimalSpatialSetting_Save__0__setting_has_errors_and_cannot_be_saved, DisplayName));
            }

            var newValue = Convert.ToDouble(DisplayValue, CultureInfo.CurrentCulture);
            // The comparison happens in display units with a tolerance of 0.00001, so a baseline
            // of 12.346 and text "12.346" count as unchanged and nothing is saved.
            if (Math.Abs(_savedValue - newValue) < 0.00001)
            {
                return false;
            }

            // The saved value is updated only after the save action completes, so a failing save
            // leaves the old baseline and the next save with the same value runs again.
            await _saveAction(this);
            _savedValue = newValue;
            return true;
        }
    }
}
