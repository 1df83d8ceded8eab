using ELBELIA.Devices.VCG;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;
using System;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>Models a provider for creating <see cref="IVCGCommandProcessor"/> instances</summary>
public class CommandProcessorProvider : ICommandProcessorProvider
{
    private readonly IVCGFirmwareDevice _firmwareDevice;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ITimerProvider _timerProvider;

    /// <summary>Initializes a new instance of the <see cref="CommandProcessorProvider"/> class.</summary>
    /// <param name="firmwareDevice">The firmware device.</param>
    /// <param name="timerProvider">Provides timers</param>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <exception cref="ArgumentNullException">
    /// firmwareDevice or timerProvider or loggerFactory
    /// </exception>
    public CommandProcessorProvider(IVCGFirmwareDevice firmwareDevice, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
    {
        _firmwareDevice = firmwareDevice ?? throw new ArgumentNullException(nameof(firmwareDevice));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _timerProvider = timerProvider ?? throw new ArgumentNullException(nameof(timerProvider));
    }

    /// <summary>Creates a command processor of the specified canPort.</summary>
    /// <param name="canPort">The CAN port.</param>
    /// <returns>Command Processor</returns>
    public IVCGCommandProcessor CreateCommandProcessor(ICanPort canPort)
    {
        // A new processor is built on each call, on the given port and with this provider's shared
        // device, timers and loggers. The host owns and disposes it.
        return new VCGCommandProcessor(_firmwareDevice, canPort, _timerProvider, _loggerFactory);
    }
}
