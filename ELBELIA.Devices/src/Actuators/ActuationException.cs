using System;

namespace ELBELIA.Devices.Actuators
{
    /// <summary>
    /// Invalid actuation type was provided or cannot complete actuation or cancellation.
    /// </summary>
    public class ActuationException : Exception
    {
        /// <summary>
        /// Raised when an actuation type is invalid or an actuation or cancellation cannot
        /// complete.
        /// </summary>
        public ActuationException()
            : base()
        {
        }

        public ActuationException(string message)
            : base(message)
        {
        }
        public ActuationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
