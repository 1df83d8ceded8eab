using System.Collections.Immutable;
using System.Diagnostics;
using AsyncAwaitBestPractices;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class ModuleCommandProcessor : IVCGCommandProcessor, IAsyncDisposable
{
	private readonly IPeriodicTimer _cyclicalTimer;
	private readonly ILogger       _logger;
	private readonly ICanPortManager _portManager;
	private ImmutableList<IVCGCommand> _cyclicalCommands = ImmutableList<IVCGCommand>.Empty;
	private ImmutableList<IVCGCommand> _handlers         = ImmutableList<IVCGCommand>.Empty;
	private ImmutableList<IVCGCommand> _pendingCommands  = ImmutableList<IVCGCommand>.Empty;
	private PortHandle? _portHandle;
	private EventHandler<CanErrorReceivedEventArgs>? _canErrorReceived;

	public ModuleCommandProcessor(ModuleInterface parent,
		ICanPortManager         portManager,
		ITimerProvider          timerProvider,
		ILogger<ModuleCommandProcessor> logger)
	{
		Parent   = parent ?? throw new ArgumentNullException(nameof(parent));
		_portManager = portManager ?? throw new ArgumentNullException(nameof(portManager));
		_logger  = logger     ?? throw new ArgumentNullException(nameof(logger));

		// The 50 ms tick is the finest resolution any cyclical interval can have.
		_cyclicalTimer = timerProvider.CreatePeriodicTimer(TransmitCyclicalCommands, TimeSpan.FromMilliseconds(50));
	}

	public ModuleInterface Parent { get; }

	public PortHandle? PortHandle
	{
		get => _portHandle;
		set
		{
			// Events are unhooked from the old port before the handle is swapped, so a replaced
			// port no longer feeds this processor.
			if (CanPort is not null)
			{
				CanPort.CanDataReceived  -= OnCanDataReceived;
				CanPort.CanErrorReceived -= OnCanErrorReceived;
			}

			_portHandle = value;

			if (CanPort is not null)
			{
				CanPort.CanDataReceived  += OnCanDataReceived;
				CanPort.CanErrorReceived += OnCanErrorReceived;
			}
		}
	}

	public ICanPort? CanPort => PortHandle?.Port;

	public bool IsEnabled => CanPort?.IsOpen ?? false;

	public void DeactivateCommand(IVCGCommand command)
	{
		// Removing a command that is not in a list leaves that list unchanged.
		ImmutableInterlocked.Update(ref _handlers, l => l.Remove(command));
		ImmutableInterlocked.Update(ref _cyclicalCommands, l => l.Remove(command));
	}

	public async Task Enable()
	{
		if (IsEnabled)
		{
			return;
		}

		var portHandle = await _portManager.GetPort().ConfigureAwait(false);
		PortHandle = portHandle;
		await _cyclicalTimer.Start();
	}

	public event EventHandler<CanErrorReceivedEventArgs> CanErrorReceived
	{
		// Subscribers are kept by the processor and called from its own port handler, so they
		// stay attached if the handle is later replaced.
		add => _canErrorReceived += value;
		remove => _canErrorReceived -= value;
	}

	/// <summary>
	/// Transmit data using CanPort.
	/// </summary>
	/// <param name="command">Command being sent.</param>
	/// <param name="data">Specific CanData to send if null use the VCGCommand SendData instead.</param>
	public ValueTask Send(IVCGCommand command, CanData? data = null, CanCommandType? type = null)
	{
		// Only the NoReply type skips tracking; every other send, including a null type, is
		// added to the pending list and waits for a reply.
		if (!type.HasValue || type.Value != CanCommandType.NoReply)
		{
			ImmutableInterlocked.Update(ref _pendingCommands, l => l.Add(command));
		}

		// When no data is given, the command's own SendData is written.
		return CanPort.Write(data ?? command.SendData);
	}

	public Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand vcgCommand)
	{
		// The failed command is taken out of the pending list so later replies are not matched to
		// it.
		ImmutableInterlocked.Update(ref _pendingCommands, l => l.Remove(vcgCommand));

		_logger.LogError(vcgCommand.Exception, "Command '{0}({1})' failed", vcgCommand.Name, vcgCommand.PendingCommandName);

		Parent.NotifyWarningOccurred(new WarningEventArgs($"Command '{vcgCommand.Name}({vcgCommand.PendingCommandName})' failed."));

		return Task.FromResult(
			new ErrorEventArgs("Command failed.", vcgCommand.Exception)
		);
	}

	public void ActivateCommands(IVCGCommandRegistry commandRegistry)
	{
		var count = 0;

		foreach (var command in commandRegistry)
		{
			ActivateCommand(command);
			count += 1;
		}

		_logger.LogDebug("Activated {0} VCG commands", count);
	}

	public void ActivateCommand(IVCGCommand command)
	{
		if (command.IsHandler)
		{
			RegisterCommandHandler(command);
		}

		// Only a positive interval makes a command cyclical; zero or negative leaves it to be sent
		// on demand.
		if (command.CyclicalSendInterval > 0)
		{
			ImmutableInterlocked.Update(ref _cyclicalCommands, l => l.Add(command));
		}
	}

	public async ValueTask DisposeAsync()
	{
		await DisposeAsyncCore();

		GC.SuppressFinalize(this);
	}

	public async Task Disable()
	{
		if (!IsEnabled)
		{
			return;
		}

		// The timer is stopped first so no cyclical send starts on a port that is about to go
		// away.
		await _cyclicalTimer.Stop();

		// The handle is cleared before it is disposed, which unhooks the events first so no data
		// arrives through a port being torn down.
		var portHandle = PortHandle;
		PortHandle = null;

		portHandle?.Dispose();
	}

	public async Task EnableAsync()
	{
		if (IsEnabled)
		{
			return;
		}

		PortHandle = await _portManager.GetPort();
		await _cyclicalTimer.Start();
	}

	protected internal void RegisterCommandHandler(IVCGCommand handler)
	{
		if (!handler.IsHandler)
		{
			_logger.LogWarning("{0} IsHandler property did not designate it as a command handler when it was explicitly registered with the command processor as a handler", handler.Name);
		}

		if (IsEnabled)
		{
			_logger.LogDebug("{0} was registered after command processor was enabled", handler.Name);
		}

		ImmutableInterlocked.Update(ref _handlers, l => l.Add(handler));
	}

	protected virtual async ValueTask DisposeAsyncCore()
	{
		// Pending commands are failed before the port is closed, so their owners get an exception
		// instead of waiting for a reply that cannot arrive.
		if (_pendingCommands.Count > 0) _logger.LogWarning($"{_pendingCommands.Count} commands were pending when the command processor was disposed");

		foreach (var command in _pendingCommands)
		{
			_logger.LogWarning("Failing pending command " + command.Name + " because the command processor is disposing");
			await command.FailCommand(new DeviceCommandException("The command processor was disposed"), false);
		}

		_logger.LogInformation("Stopping command processor");

		if (IsEnabled)
		{
			await Disable();
		}

		await _cyclicalTimer.DisposeAsync();

		_logger.LogDebug("Disposed command processor");
	}

	private async void OnCanDataReceived(object sender, CanDataReceivedEventArgs e)
	{
		if (e.Handled || e.Data == null)
		{
			return;
		}

		var timer = Stopwatch.StartNew();

		// CanPort events are typically called in background threads so we can
		// just wait for them to finish processing here
		await e.HandleAsync(async () =>
		{
			IVCGCommand? command = null;

			try
			{
				// First we see if this was a reply for a command we sent. This
				// should be the vast majority of command responses.
				command = await ProcessPendingCommands(e);

				// We didn't see a pending command so it may have been something
				// we needed to handle with a command specifically meant to handle
				// the response.
				if (!e.Handled)
				{
					command = await ProcessCommandHandlers(e);
				}
			}
			finally
			{
				// Processing over 60 ms is logged because it holds up the port's event thread.
				if (timer.ElapsedMilliseconds > 60)
				{
					_logger.LogWarning("It took {0} {1} ms to process {2}. Consider processing data on its own thread", command?.Name, timer.ElapsedMilliseconds, e.Data);
				}
			}
		});
	}

	/// <summary>
	/// Passes a CAN error to the module, which logs it.
	/// </summary>
	public Task ProcessCanError(CanErrorReceivedEventArgs e)
	{
		Parent.ProcessCanError(e);
		return Task.CompletedTask;
	}

	private async void OnCanErrorReceived(object sender, CanErrorReceivedEventArgs e)
	{
		_logger.LogWarning("Received a CAN error {0}", e.Error);

		_canErrorReceived?.Invoke(sender, e);

		// The CAN error is passed on off the port's event thread so a slow handler does not block
		// it.
		await Task.Run(() => Parent.ProcessCanError(e));
	}

	private async Task<IVCGCommand?> ProcessCommandHandlers(CanDataReceivedEventArgs e)
	{
		foreach (var handler in _handlers)
		{
			// A handler with a receiver node id of zero or less accepts data from any node.
			if (handler.ReceiverNodeId == e.Data.Sender || handler.ReceiverNodeId == e.Data.Receiver || handler.ReceiverNodeId <= 0)
			{
				// Command handlers should either be a command that will handle this right
				// now or it should not handle it at all.
				await handler.ProcessReply(e);
			}

			// The first handler that sets Handled ends the search, and handlers after it never see
			// the data.
			if (e.Handled)
			{
				// Found the handler
				return handler;
			}
		}

		return null;
	}

	private async Task<IVCGCommand?> ProcessPendingCommands(CanDataReceivedEventArgs e)
	{
		// The loop walks a snapshot of the immutable list, so removals made inside it by this or
		// other threads never disturb the iteration.
		foreach (var command in _pendingCommands)
		{
			if (command.IsPending)
			{
				// Only commands addressed to the node that sent or receives the data,
				// or not bound to a node, get to process the reply.
				if (command.ReceiverNodeId == e.Data.Sender || command.ReceiverNodeId == e.Data.Receiver || command.ReceiverNodeId <= 0)
				{
					// Command handlers should either be a command that will handle this right
					// now or it should not handle it at all.
					await command.ProcessReply(e);
				}
			}
			else
			{
				_logger.LogDebug("{0} is no longer pending and will be removed",
					command.PendingCommandName);
			}

			// A command that is no longer pending is dropped from the list here, whether it
			// finished on this reply or earlier, so the list shrinks as replies arrive.
			if (!command.IsPending)
			{
				ImmutableInterlocked.Update(ref _pendingCommands, l => l.Remove(command));
			}

			// The scan stops at the first command that marks the data handled, so list order
			// decides which of two matching commands gets a shared reply.
			if (e.Handled)
			{
				if(command.IsPending)
				{
					_logger.LogDebug("Command {0} is still pending even after handling the data",
						command.PendingCommandName);
				}

				// No need to process the message any further. This is the command we
				// were waiting for a reply from. It hasn't finished completely (it may
				// be a multi-part command) but we found the command we expected a reply
				// for and it handled it.
				return command;
			}
		}

		return null;
	}

	private void TransmitCyclicalCommands(TimerEventArgs e)
	{
		if (!IsEnabled)
		{
			// Not sure how it'd get here since the timer would be stopped but we should
			// make sure we don't publish anything if the port has been shutdown.
			return;
		}

		// Using Run because want this to run in a separate thread so we don't have to wait for CAN to send
		Task.Run(async () =>
			{
				// A command is due once the time since its last send reaches its interval in
				// milliseconds, so with the 50 ms tick an interval of 120 ms goes out roughly
				// every 150 ms.
				foreach (var command in _cyclicalCommands.Where(command => command.LastSendElapsed.TotalMilliseconds >= command.CyclicalSendInterval))
				{
					await command.Send().ConfigureAwait(false);
				}
			})
		.SafeFireAndForget();
	}

	private async Task SendDueCyclicalCommands()
	{
		foreach (var command in _cyclicalCommands.Where(command => command.LastSendElapsed.TotalMilliseconds >= command.CyclicalSendInterval))
		{
			await command.Send().ConfigureAwait(false);
		}
	}
}
