/*
 * General device exception; DeviceCommandException and DeviceEnableException derive straight from
 * Exception instead of from it.
 */
namespace ELBELIA.Devices;

public class DeviceException : Exception
{
    public DeviceException()
    {
    }

    public DeviceException(string message) : base(message)
    {
    }

    public DeviceException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
