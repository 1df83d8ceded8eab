/*
 * Serializable exception type for tare errors, with the standard empty, message and
 * message-with-inner-exception constructors.
 */
using System;

namespace ELBELIA.Devices
{
    [Serializable]
    public class TareException : Exception
    {
        public TareException()
        {
        }

        public TareException(string message)
            : base(message)
        {
        }

        public TareException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
