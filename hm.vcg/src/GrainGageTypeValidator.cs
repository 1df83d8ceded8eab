/*
 * Turns loose input into a GrainGageType and rejects values the device property cannot take.
 * Coerce tries the enum itself, then a string naming a defined member, then a numeric conversion,
 * and falls back to Classic.
 */
namespace ELBELIA.Devices.VCG
{
    using ELBELIA.Devices.DeviceProperties;
    using ELBELIA.Devices.VCG.Properties;
    using System;

    public class GrainGageTypeValidator : DevicePropertyValueValidator
    {
        public GrainGageTypeValidator()
            : base(typeof(GrainGageType))
        {
        }

        public override object Coerce(object value)
        {
            if (value is GrainGageType)
            {
                return value;
            }

            string s = value as string;
            if (s != null)
            {
                GrainGageType result;
                // The TryParse return value is ignored, and only the IsDefined check decides
                // whether result is used.
                Enum.TryParse(s, out result);
                if (Enum.IsDefined(typeof(GrainGageType), result))
                {
                    return result;
                }
            }

            try
            {
                // ToObject does not check membership, so a number such as 99 comes back as an
                // undefined value, while null or non-numeric input throws and yields Classic.
                return Enum.ToObject(typeof(GrainGageType), value);
            }
            catch (Exception)
            {
                return GrainGageType.Classic;
            }
        }

        /// <summary>
        /// Validates grain gage type
        /// </summary>
        ///<exception cref="PropertyValueValidationException"></exception>
        protected override void ValidateValue(object value)
        {
            GrainGageType grainGageType;
            try
            {
                grainGageType = (GrainGageType)Convert.ChangeType(value, typeof(GrainGageType));
            }
            catch (Exception ex)
            {
                // Conversion failures are rewrapped so callers only catch the validation exception
                // type.
                throw new PropertyValueValidationException(ex.Message, ex);
            }

            // Unknown is rejected even though it is a defined member.
            if (grainGageType.Equals(GrainGageType.Unknown) || !Enum.IsDefined(typeof(GrainGageType), grainGageType))
            {
                throw new PropertyValueValidationException(
                    string.Format(
                        Resources.GrainGageTypeValidator_ValidateValue_The_GrainGage_type__0__is_currently_not_supported_in_this_version_,
                        Convert.ToInt32(value)));
            }
        }
    }
}
