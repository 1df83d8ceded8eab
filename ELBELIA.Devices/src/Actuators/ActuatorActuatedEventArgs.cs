/*
 * Holds what an actuation event reports: the actuator that moved and an optional actuation time,
 * which may be null.
 */
using System;

namespace ELBELIA.Devices.Actuators
{
    public class ActuatorActuatedEventArgs : EventArgs
    {
        public ActuatorActuatedEventArgs(IActuator actuator, int? actuationTime)
        {
            Actuator = actuator;
            ActuationTime = actuationTime;
        }

        public int? ActuationTime { get; }
        public IActuator Actuator { get; }
    }
}
