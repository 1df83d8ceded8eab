using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.CAN;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Properties;
using Microsoft.Extensions.Logging;
using DorneBex.Core;

#nullable enable

namespace ELBELIA.Devices.VCG.Commands
{
   public class VCGFirmwareCommands : VCGCommand
   {
      public const byte UpdateFirmwareCM = 0x03;
      public const byte UpdateFirmwareDT = 0x04;
      private readonly ILoggerFactory _loggerFactory;
      private readonly DorneBex.Core.IO.Ports.INamedSerialPortProvider _serialPortProvider;
      private readonly IVCGCommunication _vcgCommunication;
      private readonly ConcurrentDictionary<byte, ModuleFirmwareProcessor> _moduleProcessors = new();
      private readonly object _synchronizationLock = new();
      private bool _updateInProgress;

      public VCGFirmwareCommands(
         IVCGCommunication vcgCommunication,
         DorneBex.Core.IO.Ports.INamedSerialPortProvider serialPortProvider,
         ILoggerFactory loggerFactory)
         : base(0x11, vcgCommunication, loggerFactory)
      {
         _vcgCommunication = vcgCommunication;

         _serialPortProvider = serialPortProvider ??
                               throw new ArgumentNullException(nameof(serialPortProvider));

         ReceiverNodeId = 0;

         _loggerFactory = loggerFactory ??
                          throw new ArgumentNullException(nameof(loggerFactory));
      }

      public override bool IsHandler => true;

      public override CanData? SendData => null;

      protected override CanCommandType Type => CanCommandType.Normal;

      /// <summary>
      /// For the given firmware update the given module addresses with the matching firmware values.
      /// </summary>
      /// <param name="moduleFirmware">The list of module addresses and their corresponding firmware</param>
      /// <returns></returns>
      public async Task Update(IReadOnlyList<(byte Address, IFirmware Firmware)> moduleFirmware)
      {
         if (moduleFirmware is null) throw new ArgumentNullException(nameof(moduleFirmware));

         // An empty list is rejected, because Min over the module statuses in PerformUpdate would
         // throw on an empty sequence.
         if (!moduleFirmware.Any()) throw new ArgumentException("No module addresses were provided to update");

         // The flag is tested and set under the lock, so two concurrent calls cannot both start.
         // The second throws.
         lock (_synchronizationLock)
         {
            if (_updateInProgress)
            {
               throw new InvalidOperationException("A firmware update is already in progress");
            }

            // Simple flag to signal to this instance that an update is in progress: If we are handling
            // responses and they are identified as firmware that also means we are updating (and
            // if not, we are doing something terribly wrong).
            _updateInProgress = true;
         }

         bool portOpen = false;
         ICanPort? canPort = null;

         using IDisposable _ = DisableHeartbeats(_vcgCommunication);

         try
         {
            // Clear dictionary in an attempt to both encourage GC if for some reason it's recycled as object
            // unlikely due to static context and in case we have a module response left over from the last
            // time we ran this.
            _moduleProcessors.Clear();

            // The command processor's port is reused when it exists. Only a port opened here gets
            // the OnCanDataReceived subscription and is disposed in finally.
            if (_vcgCommunication.CommandProcessor?.CanPort is {} commandPort)
            {
               canPort = commandPort;
            }
            else
            {
               Logger.LogWarning("CAN port did not exist when firmware update was requested");

               canPort = new SerialCanPort(
                  new DefaultCanPortDetector(),
                  new VcgSerialPortProvider(_serialPortProvider,
                     _loggerFactory.CreateLogger<VcgSerialPortProvider>()),
                  _loggerFactory);

               await canPort.Open().ConfigureAwait(false);
               // The subscription is attached only after Open completes. Replies received on this
               // port before that point are not routed.
               canPort.CanDataReceived += OnCanDataReceived;

               portOpen = true;
            }

            foreach ((byte address, IFirmware firmware) in moduleFirmware)
            {
               // We do not *yet* have a response, since we will need to put the module into boot loader mode,
               // but we should be ready to accept them at any point, hence handling a ModuleResponse type
               // process on the upper bits of the command byte.
               var moduleProcessor = new ModuleFirmwareProcessor(canPort, address, firmware,
                  _loggerFactory.CreateLogger<ModuleFirmwareProcessor>());

               // A duplicate address in the input replaces the earlier entry, so only the last
               // firmware listed for an address is installed.
               _moduleProcessors.AddOrUpdate(
                  key: address,
                  addValueFactory: _ => moduleProcessor,
                  updateValueFactory: (_, _) => moduleProcessor);
            }

            // We have to run an async routine to make sure we are in
            // the proper state.
            await PerformUpdate().ConfigureAwait(false);
         }
         finally
         {
            lock (_synchronizationLock)
            {
               // The flag is cleared before the port is torn down, so replies still arriving are
               // ignored by ProcessReply.
               _updateInProgress = false;
            }

            // A borrowed command-processor port is left open. Only a port created by this call is
            // unsubscribed and disposed.
            if (portOpen && canPort is not null)
            {
               canPort.CanDataReceived -= OnCanDataReceived;
               await canPort.DisposeAsync().ConfigureAwait(false);
            }

            // Clearing the processors in finally keeps late replies from being routed to a
            // finished update.
            _moduleProcessors.Clear();
         }
      }

      /// <summary>
      /// We want to avoid sending heartbeat pings to the modules, both to avoid overwhelming them with messages that could confuse the bootloader mode, and also to avoid any CAN flow issues that would stem from consistent heartbeat messages going out.
      /// </summary>
      /// <param name="communication"></param>
      /// <returns></returns>
      private static IDisposable DisableHeartbeats(IVCGCommunication communication)
      {
         // Every suppressed heartbeat command gets a matching restore action. Disposing the
         // composite re-enables them all.
         var disposables = new CompositeDisposable();

         communication.CommandRegistry
            .OfType<HeartbeatKernelCommand>()
            .ToList().ForEach(c =>
            {
               c.SuppressHeartbeatTimeout = true;

               disposables.Add(Disposable.Create(() =>
               {
                  c.SuppressHeartbeatTimeout = false;
               }));
            });

         communication.CommandRegistry
            .OfType<HeartbeatCommands>()
            .ToList().ForEach(c =>
            {
               c.SuppressHeartbeatTimeout = true;

               disposables.Add(Disposable.Create(() =>
               {
                  c.SuppressHeartbeatTimeout = false;
               }));
            });

         return disposables;
      }

      public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
      {
         // The top bit of CommandId is masked off, so replies with either value of bit 0x80 match
         // UpdateFirmwareCM. Replies from senders with no registered processor, or arriving
         // outside an update, are left unhandled for other commands.
         if (!_updateInProgress || (args.Data.CommandId & 0x7F) != UpdateFirmwareCM ||
             !_moduleProcessors.TryGetValue(args.Data.Sender, out ModuleFirmwareProcessor? moduleProcessor))
         {
            return default;
         }

         moduleProcessor.ProcessReply(args.Data);

         // Handled is set only for replies that were routed to a module processor.
         args.Handled = true;

         return default;
      }

      /// <summary>
      /// This might be in async form, but we still need to run this in a loop.
      /// </summary>
      /// <returns></returns>
      private async Task PerformUpdate()
      {
         Logger.LogInformation("Beginning firmware update of {@Modules}",
            _moduleProcessors.Values.Select(p => new { Address = p.Address.ToString("X2"), p.Firmware.Version }));

         (ImmutableDictionary<byte, VcgFirmwareUpdateProgress> moduleStatus, int currentFrame, int totalFrames) =
            GetInstallationStatus(_moduleProcessors.Values);

         await
            RaiseProgressChanged(FirmwareUpdateStatus.Pending, currentFrame, totalFrames, moduleStatus)
               .ConfigureAwait(false);

         // Briefly check that all modules have the same exact number of frames.  If not
         // our download totals are not accurate, but it shouldn't matter since each module
         // probes its own state (to come later).  However, for now, check.
         int minFrames = moduleStatus.Values.Min(e => e.TotalFrames);

         // Put each module into bootloader mode and wait for them to be ready to
         // receive the firmware frames.

         await _moduleProcessors.Values
            .ForEachAsync(PrepareModule)
            .ConfigureAwait(false);

         Logger.LogDebug("Beginning firmware frame transmission");

         int i = 0;
         // Progress is reported on the first pass and then every freq passes, with a minimum of
         // 10. For example, 2500 frames gives 25 and 300 frames gives 10.
         int freq = Math.Max(minFrames / 100, 10);

         (moduleStatus, currentFrame, totalFrames) = GetInstallationStatus(_moduleProcessors.Values);

         await
            RaiseProgressChanged(FirmwareUpdateStatus.Connecting, currentFrame, totalFrames, moduleStatus)
               .ConfigureAwait(false);

         // Each pass sends at most one frame to every module still running and awaits each
         // module's acknowledgement in turn. The loop ends only when every module is Complete or
         // Failed. It cannot spin forever, because each failing path sets Failed.
         do
         {
            await _moduleProcessors.Values
               .Where(p => p.State is not ModuleState.Complete and not ModuleState.Failed)
               .ForEachAsync(async p =>
               {
                  // NOTE: Each module could have a different number of frames for its own firmware, so while
                  // we loop upon this, SendFrame only does something if the module for the loop iteration
                  // has not completed transferring all frames.
                  await p.SendFrame().ConfigureAwait(false);
               })
               .ConfigureAwait(false);

            i++;

            if (i == 1 || i % freq == 0)
            {
               (moduleStatus, currentFrame, totalFrames) = GetInstallationStatus(_moduleProcessors.Values);

               await
                  RaiseProgressChanged(FirmwareUpdateStatus.Updating, currentFrame, totalFrames,
                     moduleStatus).ConfigureAwait(false);
            }
         } while (_moduleProcessors.Values.Where(p => p.State is not ModuleState.Complete and not ModuleState.Failed)
                     .Any());

         (moduleStatus, currentFrame, totalFrames) = GetInstallationStatus(_moduleProcessors.Values);

         // Any module in Error, meaning Failed or CrcError, marks the whole update as Error, even
         // if others completed.
         var status = moduleStatus.Values.Any(s => s.Status == FirmwareUpdateStatus.Error)
            ? FirmwareUpdateStatus.Error
            : FirmwareUpdateStatus.Finished;

         await RaiseProgressChanged(status, currentFrame, totalFrames, moduleStatus).ConfigureAwait(false);

         // Module errors are raised only after the final progress event. A single error is
         // rethrown with its original stack, and several errors are wrapped in an
         // AggregateException.
         var errors = _moduleProcessors.Select(p => p.Value.Error).NotNull().Cast<ExceptionDispatchInfo>().ToList();
         switch (errors.Count)
         {
            case 0:
               break;
            case 1:
               errors[0].Throw();
               break;
            default:
               throw new AggregateException(errors.Select(e => e.SourceException));
         }
      }

      public event EventHandler<VcgFirmwareUpdateProgressEventArgs>? ProgressChanged;

      // Helper class to hold module-specific state and logic.
      private class ModuleFirmwareProcessor
      {
         private readonly ILogger _logger;
         private CanData? _lastFrame;

         public ModuleFirmwareProcessor(ICanPort canPort, byte address, IFirmware firmware,
            ILogger<ModuleFirmwareProcessor> logger)
         {
            CanPort = canPort ?? throw new ArgumentNullException(nameof(canPort));
            Firmware = firmware ?? throw new ArgumentNullException(nameof(firmware));
            Frames = firmware.GetFrames();
            Address = address;
            TotalFrames = Frames.Count;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
         }

         public byte Address { get; }
         public ICanPort CanPort { get; }
         public IFirmware Firmware { get; }
         public Queue<byte[]> Frames { get; }
         public ModuleState State { get; private set; } = ModuleState.Unknown;
         public int TotalFrames { get; }

         /// <summary>
         /// This waits up to 2000 ms for Ready after Update. A timeout there is logged but does not
         /// stop the flow, and RTS is still sent. Only the wait for Ok, which uses the 5000 ms
         /// default, fails the module. Exceptions are captured into Error and are not thrown.
         /// </summary>
         public async Task AwaitReady()
         {
            try
            {
               _logger.LogDebug("Awaiting boot loader entry on node {0:X2}", Address);

               // Waiting for the Receiver module to acknowledge that it can enter into the bootloader mode
               await AwaitState(2000, ModuleState.Ready).ConfigureAwait(false);

               await SendUpdateFirmwareCMPacket(UpdateFirmwareCMControl.RTS, ModuleState.AwaitingOk)
                  .ConfigureAwait(false);
               bool success = await AwaitState(ModuleState.Ok).ConfigureAwait(false);

               if (!success)
               {
                  State = ModuleState.Failed;

                  throw new FirmwareUpdateException(
                     string.Format(
                        Resources.ModuleFirmwareProcessor_AwaitReady_Timeout_awaiting_module__0_X2__to_enter_ready_state,
                        Address));
               }

               _logger.LogDebug("Node {0:X2} Firmware is ready to receive data frames", Address);
            }
            catch (Exception ex)
            {
               State = ModuleState.Failed;
               Error = ExceptionDispatchInfo.Capture(ex);
            }
         }

         /// <summary>
         /// Failures are captured into Error with the state set to Failed. AwaitReady still runs
         /// afterwards and will simply time out.
         /// </summary>
         public async Task EnterBootLoader()
         {
            try
            {
               await SendUpdateFirmwareCMPacket(UpdateFirmwareCMControl.Update, ModuleState.AwaitingReady);
            }
            catch (Exception ex)
            {
               State = ModuleState.Failed;
               Error = ExceptionDispatchInfo.Capture(ex);
            }
         }

         private Task<bool> AwaitState(params ModuleState[] states) => AwaitState(5000, states);

         /// <summary>
         /// This polls every 10 ms until the state is one of the given states. It returns false on
         /// timeout and never throws for it.
         /// </summary>
         private async Task<bool> AwaitState(int timeout, params ModuleState[] states)
         {
            bool result = await AsyncSpinWait.SpinUntil(() => states.Contains(State),
               TimeSpan.FromMilliseconds(timeout), TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            if (!result)
            {
               _logger.LogWarning("Module {0:X2} did not enter state {1}. Current state: {2}",
                  Address, states.FirstOrDefault(),
                  State);

               return false;
            }

            return true;
         }

         /// <summary>
         /// CurrentFrame counts the frames dequeued, not the frames acknowledged. The frame in
         /// flight or being retried already counts as done.
         /// </summary>
         public VcgFirmwareUpdateProgress GetProgress()
         {
            FirmwareUpdateStatus status = State switch
            {
               ModuleState.Unknown => FirmwareUpdateStatus.Pending,
               ModuleState.AwaitingReady => FirmwareUpdateStatus.Connecting,
               ModuleState.Ready => FirmwareUpdateStatus.Updating,
               ModuleState.AwaitingOk => FirmwareUpdateStatus.Connecting,
               ModuleState.Ok => FirmwareUpdateStatus.Updating,
               ModuleState.CrcError => FirmwareUpdateStatus.Error,
               ModuleState.Complete => FirmwareUpdateStatus.Finished,
               ModuleState.Failed => FirmwareUpdateStatus.Error,
               _ => throw new ArgumentOutOfRangeException()
            };

            return new VcgFirmwareUpdateProgress(TotalFrames - Frames.Count, TotalFrames, status);
         }

         public void ProcessReply(CanData data)
         {
            ModuleState oldState = State;

            // The first payload byte is the control code. Unknown codes are logged and leave the
            // state unchanged, so an awaiting module keeps spinning until its timeout.
            switch ((UpdateFirmwareCMControl)data.Data[0])
            {
               case UpdateFirmwareCMControl.Ready:
                  State = ModuleState.Ready;
                  break;
               case UpdateFirmwareCMControl.OK:
                  State = ModuleState.Ok;
                  break;
               case UpdateFirmwareCMControl.Error:
                  State = ModuleState.CrcError;
                  break;
               default:
                  _logger.LogWarning("Received unknown bootloader message: {Data}.", data);
                  break;
            }

            if (oldState != State && SerialCanPort.CANLoggingEnabled)
            {
               _logger.LogDebug("Node {Address:X2} transition to '{ToState}' (previously: '{FromState}')", Address, State, oldState);
            }
         }

         public async Task SendFrame()
         {
            if (State is ModuleState.Failed)
            {
               return;
            }

            try
            {
               CanData data;

               // Without a saved frame there is nothing to resend, so a CRC error is final for the
               // module.
               if (State is ModuleState.CrcError)
               {
                  if (_lastFrame is not null)
                  {
                     data = _lastFrame;
                     _lastFrame = null;
                  }
                  else
                  {
                     _logger.LogError("The CRC check for the frame sent to address {Address:X2} failed", Address);
                     throw new FirmwareUpdateException($"The CRC check for the frame sent to address {Address:X2} failed");
                  }
               }
               else
               {
                  // Dequeue throws on an empty queue. That cannot happen here, because a module
                  // whose last frame was acknowledged is already Complete and is filtered out of
                  // the send loop.
                  byte[] frame = Frames.Dequeue();

                  data = new CanData(UpdateFirmwareDT, 0xFF, 0, Address, frame);

                  _lastFrame = data;
               }

               // The state is set to AwaitingOk before the write. A reply that arrives while Write
               // is still pending then moves it on to Ok or CrcError instead of being overwritten
               // afterwards.
               State = ModuleState.AwaitingOk;
               if (!CanPort.IsOpen)
               {
                  _logger.LogError("Failed to write can frame because port was not open");
                  throw new FirmwareUpdateException("The CAN port is not open");
               }
               await CanPort.Write(data).ConfigureAwait(false);

               if (!await AwaitState(ModuleState.Ok, ModuleState.CrcError).ConfigureAwait(false))
               {
                  _logger.LogError("Timeout awaiting module {0:X2} to acknowledge firmware frame", Address);
                  throw new FirmwareUpdateException(
                     $"Timed out waiting for the module at address {Address:X2} to acknowledge the last frame");
               }

               // The module completes only on an Ok for its last frame. A CrcError on the last
               // frame leaves the queue empty and the state CrcError, so the next pass resends
               // _lastFrame.
               if (State is ModuleState.Ok && Frames.Count == 0)
               {
                  // We're done
                  State = ModuleState.Complete;
               }
            }
            catch (Exception ex)
            {
               State = ModuleState.Failed;
               Error = ExceptionDispatchInfo.Capture(ex);
            }
         }

         /// <summary>
         /// The state moves to nextState before the write, so a reply that arrives while Write is
         /// still pending is not overwritten afterwards. A failed write marks the module Failed and
         /// captures the exception.
         /// </summary>
         private async Task SendUpdateFirmwareCMPacket(
            UpdateFirmwareCMControl control,
            ModuleState nextState)
         {
            try
            {
               var data = new CanData(
                  UpdateFirmwareCM,
                  0xFF,
                  0,
                  Address,
                  new[] { (byte)control });

               State = nextState;
               await CanPort.Write(data).ConfigureAwait(false);
            }
            catch (Exception e)
            {
               State = ModuleState.Failed;
               Error = ExceptionDispatchInfo.Capture(e);
            }
         }

         public ExceptionDispatchInfo? Error { get; private set; }
      }

      /// <summary>
      /// This is an async void event handler. HandleAsync wraps the work so that an exception does
      /// not escape onto the event thread.
      /// </summary>
      private async void OnCanDataReceived(object? sender, CanDataReceivedEventArgs e) => 
         await e.HandleAsync(async () => await ProcessReply(e).ConfigureAwait(false)).ConfigureAwait(false);

      private async ValueTask RaiseProgressChanged(FirmwareUpdateStatus status, int currentFrame, int totalFrames,
         ImmutableDictionary<byte, VcgFirmwareUpdateProgress> moduleStatus)
         => await ProgressChanged.InvokeAsync(this,
            new VcgFirmwareUpdateProgressEventArgs(new (currentFrame, totalFrames, status), moduleStatus)).ConfigureAwait(false);

      private static (ImmutableDictionary<byte, VcgFirmwareUpdateProgress> status, int currentFrame, int totalFrames)
         GetInstallationStatus(IEnumerable<ModuleFirmwareProcessor> processors)
      {
         // Keyed by address. Update stores one processor per address, so the keys are unique.
         var moduleStatus = processors.ToImmutableDictionary(processor => processor.Address,
            processor => processor.GetProgress());

         // "Busy" doesn't necessarily mean they've actually started frame transmission.
         int currentFrame = moduleStatus.Values.Sum(s => s.CurrentFrame);
         int totalFrames = moduleStatus.Values.Sum(s => s.TotalFrames);

         return (moduleStatus, currentFrame, totalFrames);
      }

      private async ValueTask PrepareModule(ModuleFirmwareProcessor processor)
      {
         Logger.LogInformation("Entering boot loader on {Address:X2}", processor.Address);

         await processor.EnterBootLoader().ConfigureAwait(false);
         await processor.AwaitReady().ConfigureAwait(false);
      }

      private enum ModuleState
      {
         Unknown,
         AwaitingReady,
         Ready,
         AwaitingOk,
         Ok,
         CrcError,
         Complete,
         Failed
      }

      private enum UpdateFirmwareCMControl : byte
      {
         Update = 0x01,
         RTS = 0x02,
         Ready = 0x11,
         OK = 0x82,
         Error = 0xC2
      }
   }
}
