/*
 * Plain exception type with the standard message and inner-exception constructors; it adds no data
 * of its own.
 */
namespace ELBELIA.Devices.DeviceProperties;

[Serializable]
public class SaveDeviceSettingsException : Exception
{
    public SaveDeviceSettingsException()
    {
    }

    public SaveDeviceSettingsException(string message) : base(message)
    {
    }

    public SaveDeviceSettingsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
