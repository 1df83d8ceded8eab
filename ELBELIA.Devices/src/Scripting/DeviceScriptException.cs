/*
 * Serializable exception type for device-script errors, offering only the standard empty, message
 * and message-with-inner-exception constructors.
 */
using System;

namespace ELBELIA.Devices.Scripting
{
    [Serializable]
    public class DeviceScriptException : Exception
    {
        public DeviceScriptException()
        {
        }

        public DeviceScriptException(string message)
            : base(message)
        {
        }

        public DeviceScriptException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
