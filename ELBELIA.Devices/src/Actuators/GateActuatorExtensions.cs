using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.Actuators
{
    /// <summary>
    /// Extension methods for <see cref="IGateActuator"/>.
    /// </summary>
    public static class GateActuatorExtensions
    {
        /// <summary>
        /// Gets a human readable string for the aux actuator name when used for reporting.
        /// </summary>
        /// <param name="actuator"></param>
        /// <returns></returns>
        public static string GetAuxDisplayName(this IGateActuator actuator)
        {
            // Any nonzero module uses the numbered auxiliary format instead of the fixed actuator
            // names.
            if (actuator.ModuleNumber != 0)
            {
                return string.Format(Resource.AuxGateStringFormat0_1_2, Resource.Auxilliary,
                    actuator.ModuleNumber,
                    actuator.RelativeModuleActuatorNumber);
            }

            // On module zero only relative numbers 1 to 6 have their own names; any other number
            // falls back to the auxiliary format with module 0.
            return actuator.RelativeModuleActuatorNumber switch
            {
                1 => Resource.DSP_Actuator_1,
                2 => Resource.DSP_Actuator_2,
                3 => Resource.DSP_Actuator_3,
                4 => Resource.DSP_Actuator_4,
                5 => Resource.DSP_Actuator_5,
                6 => Resource.DSP_Actuator_6,
                _ => string.Format(Resource.AuxGateStringFormat0_1_2, Resource.Auxilliary,
                    actuator.ModuleNumber,
                    actuator.RelativeModuleActuatorNumber)
            };
        }
    }
}
