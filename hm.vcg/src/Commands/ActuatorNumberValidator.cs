/*
 * Limits actuator numbers to three ranges: 0–6, 17–24 and 33–40. Int values are checked directly,
 * and a range failure propagates as is. Any other value is first converted to int, and any failure
 * there, a range failure included, is rethrown as an invalid type-or-value error. For example, the
 * string "20" passes and 10 is rejected.
 */
using System;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG.Commands;

public class ActuatorNumberValidator : DevicePropertyValueValidator
{
    public ActuatorNumberValidator()
        : base(typeof(int))
    {
    }

    public override object Coerce(object value)
    {
        // Conversion follows Convert.ChangeType, so a non-numeric string or null value throws
        // here.
        return Convert.ChangeType(value, typeof(int));
    }

    protected override void ValidateValue(object value)
    {
        if (value is int)
        {
            var v = (int)value;
            ValidateActuatorNumber(v);
        }
        else
        {
            try
            {
                var v = (int)Convert.ChangeType(value, typeof(int));
                ValidateActuatorNumber(v);
            }
            catch (Exception e)
            {
                throw new PropertyValueValidationException(string.Format(Resources.ActuatorNumberValidator_ValidateValue_Invalid_type__0__or_value__1_, value?.GetType(), value), e);
            }
        }
    }

    private bool IsWithinRange(int value, int min, int max)
    {
        if (value >= min && value <= max)
            return true;
        return false;
    }

    private void ValidateActuatorNumber(int value)
    {
        // The checks are nested so that only a value outside all three ranges reaches the throw;
        // 7, 16 and 41 all fail.
        if (!IsWithinRange(value, 0, 6))
        {
            if (!IsWithinRange(value, 17, 24))
            {
                if (!IsWithinRange(value, 33, 40))
                {
                    throw new PropertyValueValidationException(
                        string.Format(Resources.ActuatorNumberValidator_ValidateActuatorNumber_Value__0_X2__is_not_a_valid_actuator_number, value));
                }
            }
        }
    }
}
