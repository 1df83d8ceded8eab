namespace ELBELIA.Devices.VCG.Emulator.H2;

using DorneBex.Core.Timers;

using Microsoft.Extensions.Logging;

/// <summary>
/// Creates the in-process H2 grain gage emulator that a CAN port provider hands out when the
/// emulator is enabled.
/// </summary>
public class H2GrainGageEmulatorProvider(string storagePath, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
    : IEmulatorProvider<H2GrainGageEmulator>
{
    public H2GrainGageEmulator Create() => new(storagePath, timerProvider, loggerFactory);
}
