namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// CAN Command References [16-05437] vcg_control-2004b_fw_module_c_m
/// Command identifiers. 
/// </summary>
public static class KernelCommands
{
    /// <summary>
    ///     Build number of the firmware do not use.
    /// </summary>
    public const byte GetBuildNumber = 0x09;

    /// <summary>
    ///     Build time of the firmware.
    /// </summary>
    public const byte GetBuildTime = 0x0A;

    /// <summary>Gets CAN status</summary>
    public const byte GetCanStatus = 0x0E;

    /// <summary>
    /// Gets the result of the Fifo test.
    /// </summary>
    /// <remarks>
    /// this is not a real kernel command but some firmware
    /// programmer created a pretend command to return the result of the FIFO test
    /// so if we receive a TPDO2 with 0x7F as the first byte, we know that byte
    /// number 2 in that PDO is the result of the test.
    /// </remarks>
    public const byte GetFifoStatus = 0x7F;

    /// <summary>
    ///     Serial number of the module hardware.
    /// </summary>
    public const byte GetHardwareId = 0x08;

    /// <summary>
    ///     Serial number of the module hardware.
    /// </summary>
    public const byte GetSerialNumber = 0x0B;

    /// <summary>
    ///     Temperature of the module.
    /// </summary>
    public const byte GetTemperature = 0x0C;

    /// <summary>
    ///     Voltage of the module.
    /// </summary>
    public const byte GetVoltage = 0x0D;

    /// <summary>
    /// Keep in step with KernelCommandIds; these are wire values.
    /// </summary>
    public const byte ResetModule = 0x01;
    public const byte ResetOS = 0x02;
    public const byte SetNodeId = 0x05;
    public const byte UpdateFirmwareCM = 0x03;
    public const byte UpdateFirmwareDT = 0x04;
}
