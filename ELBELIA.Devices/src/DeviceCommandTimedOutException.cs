/*
 * Timeout form of DeviceCommandException, so a handler catching DeviceCommandException also
 * catches command timeouts.
 */
namespace ELBELIA.Devices;

[Serializable]
public class DeviceCommandTimedOutException : DeviceCommandException
{
    public DeviceCommandTimedOutException()
    {
    }

    public DeviceCommandTimedOutException(string message) : base(message)
    {
    }

    public DeviceCommandTimedOutException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
