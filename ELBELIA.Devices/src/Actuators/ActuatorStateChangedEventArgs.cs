/*
 * Holds what a state-change event reports: the actuator's new state and the last actuation type,
 * which may be null.
 */
using System;

namespace ELBELIA.Devices.Actuators
{
    public class ActuatorStateChangedEventArgs : EventArgs
    {
        public ActuatorStateChangedEventArgs(ActuatorState state, ActuationType? lastActuationType)
        {
            State = state;
            LastActuation = lastActuationType;
        }

        public ActuationType? LastActuation { get; }
        public ActuatorState State { get; }
    }
}
