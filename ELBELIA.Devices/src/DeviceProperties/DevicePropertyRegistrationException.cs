/*
 * Dedicated exception type, marked serializable, whose three constructors just pass an optional
 * message and inner exception to Exception.
 */
using System;

namespace ELBELIA.Devices.DeviceProperties;

[Serializable]
public class DevicePropertyRegistrationException : Exception
{
    public DevicePropertyRegistrationException()
    {
    }

    public DevicePropertyRegistrationException(string message)
        : base(message)
    {
    }

    public DevicePropertyRegistrationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
