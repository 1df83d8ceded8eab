using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>Models an abstraction layer for hosting and controlling a <see cref="IVCGCommandProcessor"/></summary>
public sealed class CommandProcessorHost : ICommandProcessorHost, ICanPortHost, IAsyncDisposable
{
    private readonly ICanPortProvider _canPortProvider;
    private readonly ICommandProcessorProvider _commandProcessorProvider;
    private readonly IVCGFirmwareDevice _firmwareDevice;
    private readonly ILogger _logger;

    /// <summary>Initializes a new instance of the <see cref="CommandProcessorHost"/> class.</summary>
    /// <param name="commandProcessorProvider">The command processor <see cref="ICommandProcessorProvider"/>.</param>
    /// <param name="canPortProvider">The CAN port <see cref="ICanPortProvider"/>.</param>
    /// <param name="firmwareDevice">The firmware device.</param>
    /// <param name="logger">The logger.</param>
    /// <exception cref="ArgumentNullException">
    /// commandProcessorProvider or canPortProvider or firmwareDevice or logger
    /// </exception>
    public CommandProcessorHost(ICommandProcessorProvider commandProcessorProvider,
        ICanPortProvider canPortProvider, IVCGFirmwareDevice firmwareDevice, ILogger<CommandProcessorHost> logger)
    {
        _commandProcessorProvider = commandProcessorProvider ?? throw new ArgumentNullException(nameof(commandProcessorProvider));
        _canPortProvider = canPortProvider ?? throw new ArgumentNullException(nameof(canPortProvider));
        _firmwareDevice = firmwareDevice ?? throw new ArgumentNullException(nameof(firmwareDevice));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Gets the command processor.</summary>
    /// <value>The command processor.</value>
    public IVCGCommandProcessor? CommandProcessor { get; private set; }

    /// <summary>Gets the CAN port.</summary>
    /// <value>The CAN port.</value>
    public ICanPort? CanPort { get; private set; }

    /// <summary>Activates the commands in the <see cref="IVCGCommandRegistry" /> and starts <see cref="IVCGCommandProcessor" /></summary>
    /// <param name="commandRegistry">The command registry.</param>
    /// <returns></returns>
    public async Task ActivateAndEnable(IVCGCommandRegistry commandRegistry)
    {
        // The old processor and port are disposed before new ones are created, so two ports for
        // the same host never run at once.
        if (CommandProcessor != null)
        {
            await CommandProcessor.DisposeAsync();
        }

        if (CanPort != null)
        {
            await CanPort.DisposeAsync();
        }

        CanPort = _canPortProvider.CreateCanPort();
        CommandProcessor = _commandProcessorProvider.CreateCommandProcessor(CanPort);
        // Commands must be activated before Enable so that replies arriving right after enabling
        // find their handlers.
        CommandProcessor.ActivateCommands(commandRegistry);
        await CommandProcessor.Enable();
    }

    /// <summary>Disables this instance.</summary>
    /// <returns>Result of Command-processor npn-reentrant disable.</returns>
    public Task Disable()
    {
        // Disable only disposes the processor and port. ActivateAndEnable can create them again.
        return DisposeAsync().AsTask();
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting
    /// unmanaged resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (CommandProcessor != null)
        {
            await CommandProcessor.DisposeAsync();
        }
        // References are cleared even if they were already null, so calling this again does
        // nothing.
        CommandProcessor = null;

        if (CanPort != null)
        {
            await CanPort.DisposeAsync();
        }
        CanPort = null;
    }

    /// <summary>Processes the CAN errors received by device.</summary>
    /// <param name="errorArgs">The <see cref="CanErrorReceivedEventArgs"/> instance containing the error args.</param>
    public async Task ProcessCanError(CanErrorReceivedEventArgs errorArgs)
    {
        if (CommandProcessor != null)
        {
            await CommandProcessor.ProcessCanError(errorArgs);
            return;
        }
    }

    /// <summary>Notifies that a command has failed.</summary>
    /// <param name="command">The command.</param>
    public async Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand command)
    {
        ErrorEventArgs ea = new(string.Format(ELBELIA.Devices.Properties.Resource.VCGDevice_NotifyCommandFailed_Format, command.Name, command.Exception?.Message),
                new DeviceCommandException(string.Format(ELBELIA.Devices.Properties.Resource.VCGDevice_NotifyCommandFailed_Format, command.Name, command.Exception?.Message), command.Exception))
        {
            // An override set by the command wins. Otherwise retry is allowed only while a
            // processor exists and is enabled.
            CanRetry = command.OverrideCanRetry ?? (CommandProcessor?.IsEnabled ?? false),
        };

        // The override applies to one failure only and is cleared so later failures use the
        // default again.
        command.OverrideCanRetry = null;
        if (command.FailSilently)
        {
            _logger.LogWarning("Silently failing command {0}", command.PendingCommandName);
            // A silent failure is ignored and never reaches the device's error event.
            ea.Ignore = true;
        }
        else if (_firmwareDevice.IsEnabled)
        {
            _firmwareDevice.NotifyErrorOccurred(ea);
        }
        else
        {
            _logger.LogError("{0} is not enabled so error event will not be triggered for failed command {1}", _firmwareDevice.Name, command.PendingCommandName);
        }

        // When the device is enabled, error handlers should set Ignore, Retry or Abort; if none is
        // set, the failure goes unresolved.
        if (!ea.Ignore && !ea.Retry && !ea.Abort && _firmwareDevice.IsEnabled)
        {
            _logger.LogError("Decision was not made on command failure. Error occurred event may not be being handled");
        }

        if (ea.Retry)
        {
            _logger.LogWarning("Retrying command {0}", command.Name);
            // The retry result is not given to the caller. An exception from the resend is logged
            // and swallowed, and the original args are returned.
            try
            {
                await command.Send(true).ConfigureAwait(false);    
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Retry '{0}' complete", command.Name);
            }
            
        }

        return ea;
    }
}
