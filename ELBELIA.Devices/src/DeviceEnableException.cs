/*
 * Serializable exception for failures while enabling a device, with the three usual constructors.
 */
namespace ELBELIA.Devices;

[Serializable]
public class DeviceEnableException : Exception
{
    public DeviceEnableException()
    {
    }

    public DeviceEnableException(string message) : base(message)
    {
    }

    public DeviceEnableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
