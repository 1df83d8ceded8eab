namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Command IDs sent in PDOs to communicate with the kernel on a module.
/// </summary>
public static class KernelCommandIds
{
#pragma warning disable SA1310

    /// <summary>
    /// Build number of the firmware do not use.
    /// </summary>
    public const byte GetBuildNumber = 0x09;

    /// <summary>
    /// Build time of the firmware.
    /// </summary>
    public const byte GetBuildTime = 0x0A;

    /// <summary>Gets CAN status</summary>
    public const byte GetCanStatus = 0x0E;

    /// <summary>
    /// Serial number of the module hardware.
    /// </summary>
    public const byte GetHardwareId = 0x08;

    /// <summary>
    /// Serial number of the module hardware.
    /// </summary>
    public const byte GetSerialNumber = 0x0B;

    /// <summary>
    /// Temperature of the module.
    /// </summary>
    public const byte GetTemperature = 0x0C;

    /// <summary>
    /// Voltage of the module.
    /// </summary>
    public const byte GetVoltage = 0x0D;

    /// <summary>
    /// Kernel command ids. Values match KernelCommands one for one, so change both lists together.
    /// </summary>
    public const byte ResetModule = 0x01;
    public const byte ResetOS = 0x02;
    public const byte SetNodeId = 0x05;
    /// <summary>
    /// CM and DT are the two kernel firmware update commands; the suffixes are used as they stand.
    /// </summary>
    public const byte UpdateFirmwareCM = 0x03;
    public const byte UpdateFirmwareDT = 0x04;

#pragma warning restore SA1310
}
