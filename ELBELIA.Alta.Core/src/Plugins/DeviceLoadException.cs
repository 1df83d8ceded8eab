namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Exception thrown when there is an issue with loading a device.
/// </summary>
public class DeviceLoadException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceLoadException"/> class.
    /// </summary>
    public DeviceLoadException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceLoadException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public DeviceLoadException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceLoadException"/> class with a specified error message 
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public DeviceLoadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
