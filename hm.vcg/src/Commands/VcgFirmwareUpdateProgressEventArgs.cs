using System.Collections.Immutable;
using ELBELIA.Devices.Firmware;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains information about the firmware update progress for the VersaLogic VCG board.
/// </summary>
/// <param name="overallProgress">The overall update progress</param>
/// <param name="moduleProgress">The update progress for each I/O module</param>
public class VcgFirmwareUpdateProgressEventArgs(VcgFirmwareUpdateProgress overallProgress, ImmutableDictionary<byte, VcgFirmwareUpdateProgress> moduleProgress) : AsyncEventArgs
{
    /// <summary>
    /// Gets the overall update progress.
    /// </summary>
    public VcgFirmwareUpdateProgress OverallProgress { get; } = overallProgress;

    /// <summary>
    /// Gets the update progress for each I/O module.
    /// </summary>
    public ImmutableDictionary<byte, VcgFirmwareUpdateProgress> ModuleProgress { get; } = moduleProgress;
}
