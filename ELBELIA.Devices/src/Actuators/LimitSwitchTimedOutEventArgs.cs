/*
 * Holds what a limit-switch timeout reports: the actuator's name and the actuation type that was
 * in progress.
 */
using System;

namespace ELBELIA.Devices.Actuators
{
    public class LimitSwitchTimedOutEventArgs : EventArgs
    {
        public LimitSwitchTimedOutEventArgs(string actuatorName, ActuationType type)
        {
            ActuatorName = actuatorName;
            ActuationType = type;
        }

        public ActuationType ActuationType { get; }
        public string ActuatorName { get; }
    }
}
