/*
 * Filters and labels actuator types for a pick list. The constructor either takes an explicit list
 * of allowed types or, for a unipolar device, limits the list to None and Dual. The base class
 * asks OnShouldDisplay whether each enum value should be offered and asks GetDisplayValue for its
 * text.
 */
using System;
using System.Linq;

using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;


namespace ELBELIA.Devices.VCG.DeviceProperties
{
    public class ActuatorTypePickList : EnumPickListValueFormatter<ActuatorType>
    {
        private ActuatorType[] _supportedTypes;

        public ActuatorTypePickList(params ActuatorType[] supportedTypes)
        {
            _supportedTypes = supportedTypes;
        }

        public ActuatorTypePickList(bool isUnipolar)
        {
            InvalidateSupportedTypes(isUnipolar);
        }

        /// <summary>
        /// A false argument leaves the current list as it was, so from the bool constructor the
        /// list stays null and every value the base allows is shown.
        /// </summary>
        public void InvalidateSupportedTypes(bool isUnipolar)
        {
            if (isUnipolar)
            {
                _supportedTypes = new[] { ActuatorType.None, ActuatorType.Dual };
            }
        }

        protected override String GetDisplayValue(ActuatorType enumValue)
        {
            switch (enumValue)
            {
                case ActuatorType.None:
                    return Resource.None;
                case ActuatorType.Pneumatic:
                    return Resource.PneumaticActuator;
                case ActuatorType.ReversePnuematic:
                    return Resource.ReversePneumatic;
                case ActuatorType.Dual:
                    return Resource.DualActuatorType;
                case ActuatorType.Electromechanical:
                    return Resource.ElectorMechanicalActuator;
                default:
                    // Any value outside the five handled members throws instead of returning a
                    // label.
                    throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null);
            }
        }

        protected override bool OnShouldDisplay(ActuatorType arg)
        {
            // A null or empty list adds no restriction and defers to the base rule. Otherwise only
            // listed values are shown: a unipolar list shows None and Dual and hides Pneumatic.
            if (_supportedTypes == null || _supportedTypes.Length == 0)
            {
                return base.OnShouldDisplay(arg);
            } 

            return _supportedTypes.Contains(arg);
        }
    }
}
