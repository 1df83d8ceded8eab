/*
 * Serializable exception for failed device commands, with the three usual constructors; the
 * timed-out variant derives from it.
 */
namespace ELBELIA.Devices;

[Serializable]
public class DeviceCommandException : Exception
{
    public DeviceCommandException()
    {
    }

    public DeviceCommandException(string message) : base(message)
    {
    }

    public DeviceCommandException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
