namespace ELBELIA.Devices.Firmware;

/// <summary>
///     Represents the firmware update status.
/// </summary>
public enum FirmwareUpdateStatus
{
    /// <summary>
    ///     Pending update
    /// </summary>
    Pending,

    /// <summary>
    ///     Connecting to bootloader
    /// </summary>
    Connecting,

    /// <summary>
    ///     Updating in progress
    /// </summary>
    Updating,

    /// <summary>
    ///     Update complete
    /// </summary>
    Finished,

    /// <summary>
    ///     Failed update
    /// </summary>
    Error,

    /// <summary>
    ///     Resetting the device;
    /// </summary>
    Resetting
}
