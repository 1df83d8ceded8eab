using ELBELIA.Devices.Firmware;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Represents the firmware update progress for the VersaLogic VCG board.
/// </summary>
/// <param name="CurrentFrame">The current frame being programmed.</param>
/// <param name="TotalFrames">The total number of frames to be programmed.</param>
/// <param name="Status">The current firmware update status.</param>
public record VcgFirmwareUpdateProgress(int CurrentFrame, int TotalFrames, FirmwareUpdateStatus Status);
