namespace ELBELIA.Devices.VCG.Commands;

/// <summary>Values used for <see cref="ModuleInfoKernelCommand"/> used in TPDO 1 (within a byte)</summary>
public enum ModuleStatus
{
    /// <summary>
    /// Wire values for one status byte; they are not flags to combine.
    /// </summary>
    Disconnected = 0,
    Connected = 5,
    Timedout = 6,
    /// <summary>
    /// Present is 128, the top bit of the byte, apart from the low connection codes.
    /// </summary>
    Present = 128,
    Unknown = 255,
}
