/*
 * Exception thrown by the property value validators when a value breaks a range, length or custom
 * rule.
 */
namespace ELBELIA.Devices.DeviceProperties;

[Serializable]
public class PropertyValueValidationException : Exception
{
    public PropertyValueValidationException()
    {
    }

    public PropertyValueValidationException(string message) : base(message)
    {
    }

    public PropertyValueValidationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
