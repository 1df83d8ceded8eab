using System;
using ELBELIA.Devices.Firmware;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Provides data for the <see cref="VersalogicVcg.FirmwareUpdateError"/> event.
/// </summary>
/// <param name="exception">The firmware update exception that caused the error.</param>
public class FirmwareUpdateErrorEventArgs(FirmwareUpdateException exception) : AsyncEventArgs
{
    /// <summary>
    /// Gets the firmware update exception that caused the error.
    /// </summary>
    public FirmwareUpdateException Exception { get; } = exception;
}
