/*
 * Routes CAN traffic between a CAN port and VCG command objects for a parent firmware device. Send
 * writes a command's data to the port and, unless the type is NoReply, adds the command to a
 * pending list. Each received frame goes first to pending commands, then to registered handlers,
 * and stops at the first one that marks it handled. A 50 ms periodic timer, started by Enable,
 * resends cyclical commands whose interval has elapsed. The three command lists are immutable and
 * swapped through ImmutableInterlocked, so the receive and timer paths enumerate a stable snapshot
 * while other threads add or remove.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Diagnostics;
using DotNext.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.DeviceProperties;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;
using ICanPort = ELBELIA.Devices.ICanPort;

namespace ELBELIA.Devices.VCG.Commands;

public class VCGCommandProcessor : IVCGCommandProcessor, IAsyncDisposable
{
    public VCGCommandProcessor(IVCGFirmwareDevice parent, ICanPort port, ITimerProvider timerProvider, 
        ILoggerFactory loggerFactory)
    {
        Parent = parent;
        Logger = loggerFactory.CreateLogger(GetType());
        // Captured before any Open call, so Enable can tell a port opened elsewhere from one this
        // processor must open itself.
        _portAlreadyOpen = port.IsOpen;
        CanPort = port;
        // Subscribed in the constructor, so frames that arrive before Enable are still routed
        // through whatever lists exist at that moment.
        CanPort.CanDataReceived += OnCanDataReceived;
        CanPort.CanErrorReceived += OnCanErrorReceived;
        // Cyclical commands are only checked on these 50 ms ticks, so a 120 ms interval is met at
        // the earliest on the 150 ms tick after its last send.
        _cyclicalTimer = timerProvider.CreatePeriodicTimer(TransmitCyclicalCommands, TimeSpan.FromMilliseconds(50));
        _metrics = new VcgCommandProcessorMetrics();
    }

    public IVCGFirmwareDevice Parent { get; }
    protected ILogger Logger { get; }
    private readonly IPeriodicTimer _cyclicalTimer;
    private readonly bool _portAlreadyOpen;
    private ImmutableList<IVCGCommand> _cyclicalCommands = ImmutableList<IVCGCommand>.Empty;
    private ImmutableList<IVCGCommand> _handlers = ImmutableList<IVCGCommand>.Empty;
    /// <summary>
    /// Commands waiting for a reply; ProcessPendingCommands removes an entry once its IsPending
    /// turns false.
    /// </summary>
    private ImmutableList<IVCGCommand> _pendingCommands = ImmutableList<IVCGCommand>.Empty;
    private readonly VcgCommandProcessorMetrics _metrics;
    /// <summary>
    /// Null until the first Enable registers it; DisposeAsyncCore unregisters it and sets it back
    /// to null.
    /// </summary>
    private DeviceProperty _canPortProperty = null!;

    #region IDeviceCommandProcessor<VCGDevice> Members

    public ICanPort CanPort { get; }

    public bool IsEnabled { get { return CanPort.IsOpen; } }

    public async Task Enable()
    {
        // A port that was open at construction but has since closed is reopened here, as is any
        // port this processor did not find open.
        if (!_portAlreadyOpen || !CanPort.IsOpen)
        {
            await CanPort.Open().ConfigureAwait(false);
        }
        else
        {
            Logger.LogInformation("Can port was already opened on CommandProcessor");
        }

        // Registered only once, so a repeated Enable only refreshes the value with the port's
        // current ToString text.
        if (_canPortProperty is null)
        {
            _canPortProperty = Parent.RegisterDetachedProperty<string>("CanTransport",
                    new DevicePropertyMetadata("CAN Transport"),
                    new DevicePropertyValueMetadata(DevicePropertyUnits.None))
                .AsDiagnostic(VCGPropertyGroups.SystemDiagnosticsGroup);
        }
        await _canPortProperty.SetValueAsync(CanPort.ToString()).ConfigureAwait(false);
        // The timer starts last, after the port is open and the diagnostic is set.
        await _cyclicalTimer.Start().ConfigureAwait(false);
    }

    public event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived
    {
        // Subscribers attach straight to the port, so they receive errors alongside
        // OnCanErrorReceived rather than through it.
        add => CanPort.CanErrorReceived += value;
        remove => CanPort.CanErrorReceived -= value;
    }

    #endregion

    #region IVCGCommandProcessor Members

    public ValueTask Send(IVCGCommand command, CanData? data = null, CanCommandType? type = null)
    {
        // A null type also counts as expecting a reply; only an explicit NoReply keeps the command
        // out of the pending list.
        if (type is not CanCommandType.NoReply)
        {
            ImmutableInterlocked.Update(ref _pendingCommands, (l, c) => l.Add(c), command);
        }
        _metrics.RecordSend(command.Name);

        if (command.CyclicalSendInterval > 0)
        {
            _metrics.RecordCyclicalSend(command.Name);
        }
        // Explicit data takes precedence over the command's own SendData.
        return CanPort.Write(data ?? command.SendData);
    }

    public async Task<ErrorEventArgs?> NotifyCommandFailed(IVCGCommand vcgCommand)
    {
        return await Parent.NotifyCommandFailed(vcgCommand);
    }

    public void ActivateCommands(IVCGCommandRegistry commandRegistry)
    {
        var count = 0;
        foreach (IVCGCommand command in commandRegistry)
        {
            ActivateCommand(command);
            count++;
        }
        Logger.LogDebug("Activated {0} VCG commands", count);
    }

    /// <summary>
    /// A command can be both a handler and cyclical, and each list is updated independently;
    /// activating the same command twice adds it twice.
    /// </summary>
    public void ActivateCommand(IVCGCommand command)
    {
        if (command.IsHandler)
        {
            RegisterCommandHandler(command);
        }

        if (command.CyclicalSendInterval > 0)
        {
            ImmutableInterlocked.Update(ref _cyclicalCommands, (l, c) => l.Add(c), command);
        }
    }

    public void DeactivateCommand(IVCGCommand command)
    {
        if (command.IsHandler)
        {
            // Remove drops only the first matching entry, and pending entries for this command are
            // left untouched.
            ImmutableInterlocked.Update(ref _handlers, (l, c) => l.Remove(c), command);
        }
        if (command.CyclicalSendInterval > 0)
        {
            ImmutableInterlocked.Update(ref _cyclicalCommands, (l, c) => l.Remove(c), command);
        }
    }

    #endregion

    #region Helper methods

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    private void RegisterCommandHandler(IVCGCommand handler)
    {
        if (!handler.IsHandler)
        {
            Logger.LogWarning(
                "{0} IsHandler property did not designate it as a command handler when it was explicitly registered with the command processor as a handler",
                handler.Name);
        }

        if (IsEnabled)
        {
            Logger.LogDebug("{0} was registered after command processor was enabled", handler.Name);
        }

        ImmutableInterlocked.Update(ref _handlers, (l, h) => l.Add(h), handler);
    }

    /// <summary>
    /// Steps run in this order: the diagnostic property is unregistered, pending commands are
    /// failed, the timer is stopped and disposed, and the port events are detached.
    /// </summary>
    protected virtual async ValueTask DisposeAsyncCore()
    {
        if (_canPortProperty is not null)
        {
            _canPortProperty.UnregisterDiagnostic();
            Parent.UnregisterProperty(_canPortProperty);
            _canPortProperty = null!;
        }
        if (_pendingCommands.Count > 0)
        {
            Logger.LogWarning($"{_pendingCommands.Count} commands were pending when the command processor was disposed");
        }
        // Commands are failed but not removed, and the loop enumerates the snapshot held at this
        // point.
        foreach (IVCGCommand command in _pendingCommands)
        {
            Logger.LogWarning("Failing pending command {Command} because the command processor is disposing", command.Name);
            await command.FailCommand(new DeviceCommandException("The command processor was disposed")).ConfigureAwait(false);
        }
        Logger.LogInformation("Stopping command processor");
        await _cyclicalTimer.Stop().ConfigureAwait(false);
        await _cyclicalTimer.DisposeAsync().ConfigureAwait(false);
        if (CanPort is not null)
        {
            CanPort.CanDataReceived -= OnCanDataReceived;
            CanPort.CanErrorReceived -= OnCanErrorReceived;
        }
        Logger.LogDebug("Disposed command processor");
    }

    private async void OnCanDataReceived(object? sender, CanDataReceivedEventArgs e)
    {
        // Frames already handled or without data are ignored, so another subscriber can claim a
        // frame first.
        if (e.Handled || e.Data is null)
        {
            return;
        }

        // Timing starts before the pending and handler stages, so the recorded duration covers
        // both.
        var timestamp = new Timestamp();
        IVCGCommand? handlingCommand = null;

        await e.HandleAsync(async () =>
        {
            try
            {
                // ProcessPendingCommands returns non-null only when a pending command marked the
                // frame handled, so the handler pass runs only for unclaimed frames.
                handlingCommand = await ProcessPendingCommands(e).ConfigureAwait(false);
                if (!e.Handled)
                {
                    handlingCommand = await ProcessCommandHandlers(e).ConfigureAwait(false);
                    if (!e.Handled)
                    {
                        Logger.LogDebug("Nothing handled {0}", e.Data);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex,  "An error occurred while handling CAN data");
            }
            finally
            {
                // The duration metric is recorded only when some command claimed the frame; the 60
                // ms warning applies in both branches.
                if (handlingCommand is not null)
                {
                    _metrics.RecordCommandProcessDuration(handlingCommand.Name, e.Data.PacketType, timestamp.Elapsed.TotalMilliseconds);
                    if (timestamp.Elapsed.TotalMilliseconds > 60d)
                    {
                        Logger.LogWarning("It took {Handler} {Time} ms to process {Data}. Consider processing data on its own thread", handlingCommand?.Name, timestamp.Elapsed.TotalMilliseconds, e.Data);
                    }
                }
                else
                {
                    if (timestamp.Elapsed.TotalMilliseconds > 60d)
                    {
                        Logger.LogWarning("It took {Time} ms to process {Data} which had no handler", timestamp.Elapsed.TotalMilliseconds, e.Data);
                    }
                }
            }
        }).ConfigureAwait(false);
    }
        
    public Task ProcessCanError(CanErrorReceivedEventArgs e) => Parent.ProcessCanError(e);

    private async void OnCanErrorReceived(object? sender, CanErrorReceivedEventArgs e)
    {
        // Every error is logged before it is forwarded to the parent for processing.
        Logger.LogWarning("Received a CAN error {0}", e.Error);
        await e.HandleAsync(async () =>
        {  
            await Parent.ProcessCanError(e).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private async ValueTask<IVCGCommand?> ProcessCommandHandlers(CanDataReceivedEventArgs e)
    {
        foreach (IVCGCommand handler in _handlers)
        {
            // A handler with a positive ReceiverNodeId is skipped unless that id matches the
            // frame's sender or receiver; an id of zero or below accepts every frame. For example,
            // id 5 with sender 3 and receiver 7 is skipped, while id 0 is processed.
            if (handler.ReceiverNodeId != e.Data.Sender && handler.ReceiverNodeId != e.Data.Receiver &&
                handler.ReceiverNodeId > 0 && handler.ReceiverNodeId != 0)
            {
                continue;
            }
            try
            {  
                // A throwing handler is logged and the loop moves on, unless that handler had
                // already marked the frame handled.
                await handler.ProcessReply(e).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "The {Handler} failed while processing CAN data", handler.Name);
            }
            
            if (e.Handled)
            {
                return handler;
            }
        }

        return null;
    }

    private async ValueTask<IVCGCommand?> ProcessPendingCommands(CanDataReceivedEventArgs e)
    {
        // Removing entries inside the loop is fine because foreach keeps enumerating the immutable
        // instance it started with.
        foreach (IVCGCommand pendingCommand in _pendingCommands)
        {
            if (pendingCommand.IsPending)
            {
                if (pendingCommand.ReceiverNodeId != e.Data.Sender && pendingCommand.ReceiverNodeId != e.Data.Receiver &&
                    pendingCommand.ReceiverNodeId > 0 && pendingCommand.ReceiverNodeId != 0)
                {
                    continue;
                }
                try
                {
                    await pendingCommand.ProcessReply(e).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "The {Command} failed while processing CAN data", pendingCommand.Name);
                }
            }
            else
            {
                // Commands that are no longer pending are not offered the frame, and the check
                // below removes them.
                Logger.LogDebug("{0} is no longer pending and will be removed", pendingCommand.PendingCommandName);
            }

            // The check runs after ProcessReply, so a reply that completes a command drops it from
            // the list in the same pass.
            if (!pendingCommand.IsPending)
            {
                ImmutableInterlocked.Update(ref _pendingCommands, (l, c) => l.Remove(c), pendingCommand);
            }
            // The first pending command that handles the frame wins, and later pending commands
            // never see it.
            if (e.Handled)
            {
                if (pendingCommand.IsPending)
                {
                    Logger.LogDebug("Command {0} is still pending even after handling the data", pendingCommand.PendingCommandName);
                }
                return pendingCommand;
            }
        }
        return null;
    }

    private void TransmitCyclicalCommands(TimerEventArgs e)
    {
        if (!IsEnabled)
        {
            Logger.LogWarning("Command processor is not enabled so cyclical commands will not be transmitted");
            return;
        }
        // This skip applies only while this instance is the parent's CommandProcessor and the
        // parent is neither enabled nor enabling.
        if (!Parent.IsEnabled && !Parent.IsEnabling && Parent.CommandProcessor == this)
        {
            Logger.LogDebug("Parent device is not enabled so command processor will not transmit cyclical commands");
            return;
        } 
        // The work runs on Task.Run and is not awaited, so the timer callback returns at once. The
        // Where filter is evaluated inside the task against the list current at that time, and
        // failures are only logged by the continuation.
        Task.Run(() => _cyclicalCommands.Where(command => command.LastSendElapsed.TotalMilliseconds >= command.CyclicalSendInterval)
                    .ForEachAsync(async c =>
                    {
                        await c.Send().ConfigureAwait(false);
                        _metrics.RecordCyclicalSend(c.Name);
                    }).ContinueWith(t =>
                    {
                        if (t.Exception is not null)
                        {
                            Logger.LogError(t.Exception, "Cyclical command failed");
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default));
    }
    #endregion
}
