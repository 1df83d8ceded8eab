using System;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;

/// <summary>
/// The exception thrown when trying to install a firmware file thats incompatible with
/// the firmware that's currently installed.
/// </summary>
public class IncompatibleFirmwareException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="IncompatibleFirmwareException"/> class.
    /// </summary>
    public IncompatibleFirmwareException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IncompatibleFirmwareException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    public IncompatibleFirmwareException(string? message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IncompatibleFirmwareException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    public IncompatibleFirmwareException(string? message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
