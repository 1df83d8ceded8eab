/*
 * Bridges a serial-attached CAN converter to per-node packet processors. Open picks a serial port
 * (trying every listed port when no name or an "ATO:" name is given), enables it with a parser,
 * and keeps it only if CheckConnection sees traffic. Incoming frames arrive through
 * ReceiveCanFrame and are queued on one of two unbounded channels, with NMT frames apart from the
 * rest; ProcessFrames then raises the preview event and calls ProcessPortData, which routes
 * broadcast and CANopen frames by sender to a CanPacketProcessor or raises
 * UnprocessedDataReceived. Outgoing CanData is routed by receiver to a processor, while outgoing
 * CanFrames are written as raw packets and raised as CanFrameSent. With no module addresses
 * configured the port runs in detection mode: Open broadcasts a ping and a processor is added for
 * each sender that replies. Pin changes and serial errors become CanErrorReceived notifications,
 * and a timer keeps asking the system to stay awake until disposal.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using DotNext;
using DotNext.Diagnostics;
using DorneBex.Core;
using DorneBex.Core.IO.Ports;
using Microsoft.Extensions.Logging;
using SerialError = DorneBex.Core.IO.Ports.SerialError;

namespace ELBELIA.Devices;

public partial class SerialCanPort : IInterceptableCanPort, ICanFrameHandler
{
    public static int ReadTimeout = 1250;

    /// <summary>
    /// Static, so it switches IN/OUT frame logging, inter-node logging and unprocessed-frame
    /// logging for every instance at once.
    /// </summary>
    public static bool CANLoggingEnabled { get; set; } = true;
    /// <summary>
    /// Set only once Open has kept a port; ToString falls back to a not-connected text while this
    /// is blank or the port is closed.
    /// </summary>
    public string ConnectedPortName { get; private set; } = string.Empty;
    /// <summary>
    /// Applied to each candidate port before Enable, both when scanning ports and when a name was
    /// given.
    /// </summary>
    private const           int    SerialCanBaudRate     = 115200;
    private readonly        ICanPortDetector _detector;
    /// <summary>
    /// Held for the whole of CheckConnection so only one check runs at a time;
    /// WhenSerialPortErrorReceived tries it without waiting to tell whether a check is in progress.
    /// </summary>
    private readonly        SemaphoreSlim _detectionLock = new(1, 1);
    /// <summary>
    /// Shared with every PendingCanFrame, so queue counts, queue times and processing times all
    /// land in one place.
    /// </summary>
    private readonly        ELBELIA.Devices.CAN.SerialCanPortMetrics _metrics;
    private readonly        Stopwatch _parseTimer = new();
    /// <summary>
    /// Guards the swap of port, parser and channels in Open against DisposeAsyncCore tearing the
    /// same objects down.
    /// </summary>
    private readonly        SemaphoreSlim _portLock = new(1, 1);
    /// <summary>
    /// Empty means detection mode: Open sets IsDetectingModules and broadcasts a ping, Write allows
    /// sends to unregistered receivers, and ProcessPortData adds a processor for each new sender.
    /// </summary>
    private readonly List<byte> _moduleAddresses;
    protected internal readonly ILogger Logger;
    protected internal readonly ILoggerFactory LoggerFactory;
    /// <summary>
    /// Stamped when Open sends the broadcast ping; _lastDetection is stamped when the first
    /// accepted ping reply arrives, and their difference is logged as the detection time.
    /// </summary>
    private DateTime _detectionSent;
    /// <summary>
    /// True after WhenPinChanges found the link down, so the next successful check raises a single
    /// SerialReconnect and clears it.
    /// </summary>
    private bool _disconnected;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can let exactly one disposal through.
    /// </summary>
    private int _disposed;
    private DateTime _lastDetection;
    /// <summary>
    /// Compared in WhenPinChanges to ignore pin changes within one second of a write.
    /// </summary>
    private DateTime _lastWrite;
    /// <summary>
    /// Created in Open together with _packetChannel; both feed ProcessFrames, but NMT frames queue
    /// here apart from other traffic. Before Open both are null and ReceiveCanFrame drops frames.
    /// </summary>
    private DataChannel<PendingCanFrame>? _nmtChannel;
    /// <summary>
    /// Passed to every CanPacketProcessor this port creates.
    /// </summary>
    private readonly SerialCanPortControl _canPortControl;
    private DataChannel<PendingCanFrame>? _packetChannel;
    /// <summary>
    /// Non-null once Open has kept a port; its LastReceiveTime feeds the one-second activity test
    /// in WhenPinChanges.
    /// </summary>
    private SerializedCanPacketParser? _packetHandler;
    /// <summary>
    /// Processors created by Write for receivers that have not replied yet; ProcessPortData reuses
    /// the same instance when that node later replies, instead of building a fresh one.
    /// </summary>
    private ImmutableDictionary<byte, CanPacketProcessor> _attemptedCommunicationProcessors =
        ImmutableDictionary<byte, CanPacketProcessor>.Empty;
    /// <summary>
    /// Keyed by node address. The immutable dictionary is replaced rather than mutated, so readers
    /// always see a complete snapshot while ImmutableInterlocked.GetOrAdd adds entries.
    /// </summary>
    private ImmutableDictionary<byte, CanPacketProcessor> _packetProcessors = ImmutableDictionary<byte, CanPacketProcessor>.Empty;
    private string _portName = string.Empty;
    /// <summary>
    /// Starts at 1, so the first value GetSequenceNumber hands out is 2.
    /// </summary>
    private byte _sequenceNumber = 1;
    /// <summary>
    /// Recreated by each Open; its callback renews the system power request every three minutes.
    /// </summary>
    private Timer? _powerStateTimer;
    private ISerialPort? _serialPort;
    private readonly INamedSerialPortProvider _serialPortProvider;

    /// <summary>
    /// Leaves the port name empty, so Open will scan every port the provider lists. A detector that
    /// requires a node id gets a processor for that node even when it is not among the module
    /// addresses; the ContainsKey check stops it being added twice, since the address list may
    /// already include it.
    /// </summary>
    public SerialCanPort(ICanPortDetector detector, INamedSerialPortProvider serialPortProvider, ILoggerFactory loggerFactory, IEnumerable<byte>? moduleAddresses = null) : this(
                                                                                                                                                                                      serialPortProvider,
                                                                                                                                                                                      loggerFactory,
                                                                                                                                                                                      moduleAddresses)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));

        if ( _detector.RequiredNodeId.HasValue )
        {
            if ( !_packetProcessors.ContainsKey(_detector.RequiredNodeId.Value) )
            {
                _packetProcessors = _packetProcessors.Add(_detector.RequiredNodeId.Value,
                                                          new CanPacketProcessor(_canPortControl,
                                                                                 _detector.RequiredNodeId.Value,
                                                                                 loggerFactory));
            }
        }
    }

    /// <summary>
    /// Uses a fixed port name, which must be non-empty; a name containing "ATO:" in any letter case
    /// still makes Open scan all ports. The required node id is handled the same way as in the
    /// other public constructor.
    /// </summary>
    public SerialCanPort(string                 portName,
                         ICanPortDetector       detector,
                         INamedSerialPortProvider serialPortProvider,
                         ILoggerFactory          loggerFactory,
                         IEnumerable<byte>?      moduleAddresses = null) : this(serialPortProvider,
                                                                                loggerFactory,
                                                                                moduleAddresses)
    {
        _portName = portName;
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));

        if ( string.IsNullOrEmpty(portName) )
        {
            throw new ArgumentException(@"Value cannot be null or empty.", nameof(portName));
        }

        if ( _detector.RequiredNodeId.HasValue && !_packetProcessors.ContainsKey(_detector.RequiredNodeId.Value) )
        {
            _packetProcessors = _packetProcessors.Add(_detector.RequiredNodeId.Value,
                                                      new CanPacketProcessor(_canPortControl,
                                                                             _detector.RequiredNodeId.Value,
                                                                             loggerFactory));
        }
    }

    /// <summary>
    /// Shared setup for both public constructors: copies the module addresses once with ToList, so
    /// later changes to the caller's sequence have no effect, and builds one processor per address,
    /// all sharing one SerialCanPortControl.
    /// </summary>
    private SerialCanPort(INamedSerialPortProvider serialPortProvider, ILoggerFactory loggerFactory, IEnumerable<byte>? moduleAddresses = null)
    {
        _serialPortProvider = serialPortProvider ?? throw new ArgumentNullException(nameof(serialPortProvider));
        _moduleAddresses = moduleAddresses?.ToList() ?? [];
        LoggerFactory = loggerFactory;
        Logger = loggerFactory.CreateLogger<SerialCanPort>();
        _canPortControl = new SerialCanPortControl(this,
                                                   loggerFactory.CreateLogger<SerialCanPortControl>());

        foreach ( var address in _moduleAddresses )
        {
            _packetProcessors = _packetProcessors.Add(address, new CanPacketProcessor(_canPortControl, address, loggerFactory));
        }

        _metrics = new ELBELIA.Devices.CAN.SerialCanPortMetrics();
    }

    /// <summary>
    /// Sequence number reserved by the detector for connection checks; GetSequenceNumber skips it
    /// and Write(CanData) replaces it. Reads 0 with no detector.
    /// </summary>
    public int    CheckConnectionSequenceNumber => _detector?.CheckConnectionSequenceNumber ?? 0;

    public string PortName
    {
        get => _portName;
        // Changes are silently ignored while the port is open; a new name takes effect at the next
        // Open.
        set
        {
            if ( !IsOpen )
            {
                _portName = value;
            }
        }
    }

    /// <summary>
    /// Static, so it is shared by all instances; set to true by CheckConnection when writing the
    /// converter ping times out.
    /// </summary>
    public static bool RequiresProcessKill { get; set; }

    /// <summary>
    ///     If true we are detecting connected modules
    /// </summary>
    protected internal bool IsDetectingModules { get; private set; }

    /// <summary>
    /// Null when the detector has none, in which case CheckConnection skips the active ping and
    /// only waits for traffic.
    /// </summary>
    private CanFrame? CanConverterPacket => _detector?.CanConverterPingPacket;

    /// <summary>
    /// Only queues the frame; all handling happens later in ProcessFrames, on the channel chosen by
    /// packet type.
    /// </summary>
    public void ReceiveCanFrame(CanFrame frame)
    {
        if ( frame == null! )
        {
            return;
        }

        _metrics.RecordFrameReceived(frame.Sender);

        // Constructing the wrapper counts the frame as pending; every path must dispose it exactly
        // once so pending and completed counts stay in step.
        var pendingFrame = new PendingCanFrame(frame, _metrics);

        if ( frame.PacketType == PacketType.Nmt )
        {
            // The != true test also covers a null channel before Open; a refused or missing
            // channel disposes the frame at once, which records it as completed.
            if ( _nmtChannel?.TryWrite(pendingFrame) != true )
            {
                pendingFrame.Dispose();
            }
        }
        else if ( _packetChannel?.TryWrite(pendingFrame) != true )
        {
            pendingFrame.Dispose();
        }
    }

    /// <summary>
    /// Snapshot of registered addresses; in detection mode it grows as new senders reply.
    /// </summary>
    public ImmutableList<byte> CommunicatingAddresses => _packetProcessors.Keys.ToImmutableList();

    public bool IsOpen => _serialPort?.IsOpen ?? false;

    public event EventHandler<CanDataReceivedEventArgs>? CanDataReceived;

    public event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived;

    /// <summary>
    /// Under _portLock it tears down any earlier parser, port and channels, builds fresh ones, and
    /// keeps the first port that passes CheckConnection; on failure it throws DeviceEnableException
    /// with _serialPort left null. Channels exist before any port is enabled, so frames arriving
    /// during the check already reach the preview event it listens to.
    /// </summary>
    public async Task Open()
    {
        Log.OpeningCanPort(this.Logger, _portName);

        using ( await _portLock.WaitAsyncAsDisposable().ConfigureAwait(false) )
        {
            if ( _packetHandler != null )
            {
                Log.PreviouslyOpenedWarning(this.Logger);

                // The port goes before the parser, matching the order in DisposeAsyncCore.
                if ( _serialPort != null )
                {
                    _serialPort.Dispose();
                    _serialPort = null;
                }

                await _packetHandler.DisposeAsync()
                                    .ConfigureAwait(false);
                _packetHandler = null;
            }

            if ( _packetChannel != null )
            {
                await _packetChannel.DisposeAsync()
                                    .ConfigureAwait(false);
            }

            if ( _nmtChannel != null )
            {
                await _nmtChannel.DisposeAsync()
                                 .ConfigureAwait(false);
            }

            var handler = new SerializedCanPacketParser(this, LoggerFactory.CreateLogger<SerializedCanPacketParser>());
            // Both channels run ProcessFrames; exceptions thrown while processing are passed to
            // the logging callback.
            _packetChannel = DataChannel.CreateUnbounded<PendingCanFrame>(ProcessFrames,
                                                                          ex => Log.CanPacketProcessingError(this.Logger, ex));
            _nmtChannel    = DataChannel.CreateUnbounded<PendingCanFrame>(ProcessFrames,
                                                                          ex => Log.CanPacketProcessingError(this.Logger, ex));

            var connectionSuccess = false;

            // ToUpperInvariant makes the test case-insensitive, so "ato:" also triggers the scan.
            if ( string.IsNullOrEmpty(_portName) || _portName.ToUpperInvariant().Contains("ATO:") )
            {
                //automatically select port
                var portNames = _serialPortProvider.GetPortNames().ToList();

                Log.PortOrder(this.Logger, string.Join(";", portNames));

                // Ports are tried in the provider's order and the first whose CheckConnection
                // succeeds wins; connectionSuccess is set before the break, so the finally keeps
                // that port open.
                foreach ( var port in portNames )
                {
                    _serialPort          = _serialPortProvider.GetPort(port);
                    _serialPort.BaudRate = SerialCanBaudRate;
                    
                    Log.AttemptingConnection(this.Logger, port);

                    try
                    {
                        await _serialPort.Enable(handler).ConfigureAwait(false);

                        // Set before CheckConnection, so frames seen during the check already pass
                        // through the detection branch of ProcessPortData.
                        if ( _moduleAddresses.Count == 0 )
                        {
                            IsDetectingModules = true;
                        }

                        var result = await CheckConnection().ConfigureAwait(false);

                        if ( result )
                        {
                            connectionSuccess = true;

                            break;
                        }

                        Log.FailedToCommunicate(this.Logger, port);
                    }
                    catch ( Exception ex )
                    {
                        // Any exception while enabling or checking only moves the scan on to the
                        // next port; the finally below closes this one.
                        Log.FailedToOpen(this.Logger, ex, port);
                    }
                    finally
                    {
                        // Runs on both failure paths, a false check and an exception, so each
                        // rejected port is disabled and disposed before the next is tried.
                        if ( !connectionSuccess )
                        {
                            await _serialPort.Disable()
                                             .ConfigureAwait(false);
                            await _serialPort.TryDisposeAsync()
                                             .ConfigureAwait(false);
                            _serialPort = null;
                        }
                    }
                }

                // Reached when every port failed or the provider listed none; the unused parser is
                // disposed, ignoring its own errors, before DeviceEnableException is thrown.
                if ( !IsOpen )
                {
                    try
                    {
                        await handler.DisposeAsync()
                                     .ConfigureAwait(false);
                    }
                    catch {}

                    throw new DeviceEnableException(Properties.Resource.FailedToFindCanPortMakeSureTheUsbCableIsPluggedIn);
                }
            }
            else
            {
                // A named port gets a single attempt, with no fallback to other ports.
                _serialPort          = this._serialPortProvider.GetPort(_portName);
                _serialPort.BaudRate = SerialCanBaudRate;

                try
                {
                    Log.OpeningCanConnection(this.Logger,
                                             _portName);

                    await _serialPort.Enable(handler).ConfigureAwait(false);

                    if ( _moduleAddresses.Count == 0 )
                    {
                        IsDetectingModules = true;
                    }

                    connectionSuccess = await CheckConnection().ConfigureAwait(false);
                }
                catch ( UnauthorizedAccessException ex )
                {
                    // Access refusal and a bad port name map to different user messages; any other
                    // exception from Enable or CheckConnection propagates unchanged after the
                    // finally closes the port.
                    Log.OpenUnauthorized(this.Logger, ex);

                    throw new DeviceEnableException(Properties.Resource.FailedToFindCanPortMakeSureTheUsbCableIsPluggedIn);
                }
                catch ( ArgumentException ex )
                {
                    Log.OpenArgumentError(this.Logger, ex);

                    throw new DeviceEnableException(Properties.Resource.InvalidCanPortCheckYourDeviceSettings);
                }
                finally
                {
                    if ( !connectionSuccess )
                    {
                        await _serialPort.Disable().ConfigureAwait(false);
                        await _serialPort.TryDisposeAsync().ConfigureAwait(false);
                        _serialPort = null;
                    }
                }
            }

            // Covers the named-port case where CheckConnection returned false without throwing:
            // the finally has already nulled _serialPort.
            if ( _serialPort == null )
            {
                try
                {
                    await handler.DisposeAsync()
                                 .ConfigureAwait(false);
                }
                catch {}

                throw new DeviceEnableException(Properties.Resource.FailedToFindCanPortMakeSureTheUsbCableIsPluggedIn);
            }

            // The parser becomes current only with a kept port, which is how a later Open knows
            // there is something to tear down.
            _packetHandler  = handler;
            ConnectedPortName = _serialPort.PortName;

            Log.Connected(this.Logger, _serialPort.GetType().Name, ConnectedPortName);
        }

        // Reached only with a kept port, since every failure above throws; the handlers are
        // attached after the lock is released.
        _serialPort.ErrorReceived += WhenSerialPortErrorReceived;
        _serialPort.PinChanged    += WhenPinChanges;

        await _powerStateTimer.TryDisposeAsync();
        // Due time zero makes the first power request immediately, then every three minutes; any
        // timer from an earlier Open is disposed first.
        _powerStateTimer = new Timer(WhenPowerStateTimerTicks,
                                     null,
                                     TimeSpan.FromMinutes(0),
                                     TimeSpan.FromMinutes(3));

        // In detection mode the broadcast ping goes out at once and Open returns 50 ms later;
        // ProcessPortData measures the reply time against _detectionSent.
        if ( _moduleAddresses.Count == 0 && _detector != null )
        {
            Log.DetectingModules(this.Logger);

            var packet = _detector.BroadcastPingPacket;
            _detectionSent = DateTime.Now;
            await Write(packet);
            await Task.Delay(50);
        }

        Log.FinishedCanPortOpen(this.Logger, ConnectedPortName);
    }

    /// <summary>
    /// Builds a CanData with a fresh sequence number and sends it through the CanData overload's
    /// processor routing.
    /// </summary>
    public ValueTask Write(byte canAddress, byte commandId, byte[] data)
    {
        return Write(new CanData(commandId, GetSequenceNumber(), 0, canAddress, data));
    }

    /// <summary>
    /// Registered receivers go straight to their processor. An unregistered receiver is allowed
    /// only in detection mode or for receiver 0; it gets a provisional processor in
    /// _attemptedCommunicationProcessors, created on first use and reused afterwards. Anything else
    /// is dropped with a warning and no exception.
    /// </summary>
    public async ValueTask Write(CanData canData)
    {
        if ( canData == null )
        {
            throw new ArgumentNullException(nameof(canData));
        }

        if ( canData.SequenceNumber == this.CheckConnectionSequenceNumber )
        {
            //using the same sequence number for regular communication as we do detection or Can converter is never correct.
            canData.SequenceNumber = this.GetSequenceNumber();
        }

        if ( !_packetProcessors.TryGetValue(canData.Receiver, out var processor) )
        {
            if ( _moduleAddresses.Count == 0 || canData.Receiver == 0 )
            {
                // GetOrAdd keeps a single provisional processor per receiver even when two writes
                // race here.
                if ( !_attemptedCommunicationProcessors.TryGetValue(canData.Receiver, out processor) )
                {
                    Log.NoPacketProcessorExists(this.Logger,
                                                canData.Receiver);

                    processor = ImmutableInterlocked.GetOrAdd(ref _attemptedCommunicationProcessors,
                                                               canData.Receiver,
                                                               _ => new CanPacketProcessor(_canPortControl,
                                                                                            canData.Receiver,
                                                                                            this.LoggerFactory));
                }

                else if ( canData.Receiver != 0 && canData.Receiver != 255 )
                {
                    // Repeat sends to a node that has not answered are logged, except for
                    // addresses 0 and 255; the existing processor is still used. A command id of 0
                    // is logged as the universal command id instead.
                    Log.AlreadyAttemptedCommunication(this.Logger,
                                                       canData.Receiver,
                                                       canData.CommandId == 0 ? canData.GetUniversalCommandId() : canData.CommandId,
                                                       canData.Sender);
                }
            }
        }

        if ( processor == null )
        {
            Log.AttemptedSendToUnknown(this.Logger,
                                         canData.Receiver);

            return;
        }

        await processor.ProcessSend(canData)
                       .ConfigureAwait(false);
    }

    /// <summary>
    /// A passive, then active check under _detectionLock: any frame raising PreviewCanFrameReceived
    /// within 250 ms proves the link. Otherwise the converter ping, if any, is written and a frame
    /// is awaited for up to one more second. Success returns IsOpen, timeouts and other exceptions
    /// return false, and the finally detaches the handler.
    /// </summary>
    public async Task<bool> CheckConnection()
    {
        if ( !IsOpen )
        {
            return false;
        }

        using ( await _detectionLock.WaitAsyncAsDisposable() )
        {
            // TrySetResult lets many frames arrive without throwing; only the first completes the
            // task.
            var receivedCompletion = new TaskCompletionSource<bool>();

            void EventHandler(object? _, CanFrameEventArgs __)
            {
                receivedCompletion.TrySetResult(true);
            }

            this.PreviewCanFrameReceived += EventHandler;

            Log.CheckingCommunication(this.Logger, this.ConnectedPortName);

            try
            {
                var doneTask = await Task.WhenAny(receivedCompletion.Task,
                                                   Task.Delay(250))
                                          .ConfigureAwait(false);

                if ( doneTask == receivedCompletion.Task )
                {
                    Log.CanDataReceivedNoNeed(this.Logger);

                    return IsOpen;
                }

                if ( CanConverterPacket != null )
                {
                    try
                    {
                        await this.Write(CanConverterPacket)
                                  .ConfigureAwait(false);
                    }
                    catch ( TimeoutException ex )
                    {
                        // A write timeout is treated as a stuck port: the process-kill flag is
                        // raised, the WriteTimeout error event is awaited, and the port is
                        // disabled before returning false.
                        Log.FailedWriteWarning(this.Logger,
                                              ex,
                                              ConnectedPortName);
                        Log.ForcingPortClosure(this.Logger);
                        RequiresProcessKill = true;

                        await this.RaiseCanErrorReceived(new CanErrorReceivedEventArgs(CanError.WriteTimeout,
                                                                                       CanConverterPacket))
                                  .ConfigureAwait(false);

                        if ( this._serialPort is not null )
                        {
                            await _serialPort.Disable()
                                             .ConfigureAwait(false);
                        }

                        return false;
                    }
                }

                // Now wait for actual data reception
                try
                {
                    // Without a converter ping this is just a second, longer passive wait; with no
                    // traffic at all the check returns false after about 250 ms plus 1 s.
                    await receivedCompletion.Task.WithTimeout(TimeSpan.FromSeconds(1.0))
                                            .ConfigureAwait(false);

                    return IsOpen;
                }
                catch ( TimeoutException )
                {
                    Log.CanDetectionTimeout(this.Logger);

                    return false;
                }
            }
            catch ( Exception ex )
            {
                Log.FailedCheckConnection(this.Logger,
                                          ex);

                return false;
            }
            finally
            {
                this.PreviewCanFrameReceived -= EventHandler;
            }
        }
    }

    /// <summary>
    /// Invalid frames are logged and dropped without an exception. The raw write is started first
    /// and awaited only after the sent metric and CanFrameSent handlers have run, so an error from
    /// that write surfaces after them, while a missing port throws before either.
    /// </summary>
    public async ValueTask Write(CanFrame canFrame)
    {
        if ( !canFrame.IsValid )
        {
            Log.InvalidCanFrame(this.Logger,
                                  canFrame);
            
            return;
        }

        if ( CANLoggingEnabled )
        {
            Log.OutgoingFrame(this.Logger,
                              canFrame);
        }

        var writing = Write(canFrame.ToPacket());
        _metrics.RecordFrameSent(canFrame.Sender);
        await this.RaiseCanFrameSent(new CanFrameEventArgs(canFrame,
                                                           TimeSpan.Zero))
                  .ConfigureAwait(false);
        await writing.ConfigureAwait(false);
    }

    /// <summary>
    /// DisposeAsyncCore does the work and ignores repeat calls.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    public event EventHandler<CanFrameEventArgs>? CanFrameSent;

    public event EventHandler<CanFrameEventArgs>? CanFrameReceived;

    /// <summary>
    /// Second stage after the preview event: CanFrameReceived handlers may mark the frame handled
    /// to stop it. Valid frames sent to 0 or 255, and all CANopen frames, are routed by sender to a
    /// processor; every other frame goes to UnprocessedDataReceived.
    /// </summary>
    public async ValueTask ProcessPortData(CanFrame canFrame)
    {
        var eventArgs = new CanFrameEventArgs(canFrame,
                                              TimeSpan.Zero);

        try
        {
            await this.RaiseCanFrameReceived(eventArgs)
                      .ConfigureAwait(false);
        }
        catch ( Exception ex )
        {
            // A failing handler is logged and the frame carries on through routing.
            Log.FrameReceivedHandlerException(this.Logger,
                                               ex);
        }

        if ( eventArgs.Handled )
        {
            return;
        }

        if ( !canFrame.IsValid )
        {
            _metrics.RecordInvalidFrame();

            Log.ReceivedInvalidCanPacket(this.Logger,
                                           canFrame);

            return;
        }

        // Example: a frame from 0x12 to 0xFF goes to the processor for 0x12, while a non-CANopen
        // frame from 0x12 to 0x05 falls to the else branch.
        if ( canFrame.Receiver is 0 or 255 || canFrame.IsCanOpen )
        {
            //CO send to broadcast so assume they own sender id
            var nodeId = canFrame.Sender;

            // CANopen frames from sender 0 never reach a processor; they are only logged, and only
            // when CANLoggingEnabled.
            if ( canFrame is { IsCanOpen: true, } and { Sender: 0, } )
            {
                if ( !CANLoggingEnabled )
                {
                    return;
                }

                var coFrame = (CanOpenFrame)canFrame;

                Log.InterNodeIn(this.Logger,
                                canFrame.PacketType,
                                coFrame);

                return;
            }

            // Detection mode only: the first frame from an unknown sender registers it. GetOrAdd
            // stops a concurrent addition from creating a second processor, and a provisional
            // processor from an earlier Write is promoted instead of replaced.
            if ( _moduleAddresses.Count == 0 && !_packetProcessors.ContainsKey(nodeId) )
            {
                Log.AddingNewPacketProcessor(this.Logger,
                                              nodeId);
                ImmutableInterlocked.GetOrAdd(ref _packetProcessors,
                                              nodeId,
                                              _ =>
                                              {
                                                  return _attemptedCommunicationProcessors.TryGetValue(nodeId, out var existingProcessor) ?
                                                             existingProcessor :
                                                             new CanPacketProcessor(_canPortControl,
                                                                                     nodeId,
                                                                                     LoggerFactory);
                                              });
            }

            // With module addresses configured, an unknown sender ends here and is counted as
            // unprocessed.
            if ( !_packetProcessors.TryGetValue(nodeId, out var processor) )
            {
                _metrics.RecordUnprocessedFrame();

                Log.NoPacketProcessorFound(this.Logger,
                                             nodeId,
                                             canFrame);

                var eventArgsUnprocessed = new CanFrameEventArgs(canFrame,
                                                                  TimeSpan.Zero);

                await this.RaiseUnprocessedDataReceived(eventArgsUnprocessed)
                          .ConfigureAwait(false);

                return;
            }

            // The first frame the detector accepts as a ping reply ends detection; both logged
            // times are measured from the broadcast ping sent in Open.
            if ( IsDetectingModules )
            {
                if ( _detector?.ValidatePingPacket(canFrame) == true )
                {
                    _lastDetection       = DateTime.Now;
                    IsDetectingModules = false;
                    var elapsed          = DateTime.Now - _detectionSent;
                    var detectionElapsed = _lastDetection - _detectionSent;

                    Log.DetectedAvailableModules(this.Logger,
                                                  BitConverter.ToString(CommunicatingAddresses.ToArray()),
                                                  detectionElapsed.TotalMilliseconds,
                                                  elapsed.TotalMilliseconds);
                }
            }

            // Reached for every routed frame, including the ping reply itself.
            await processor.ProcessReply(canFrame)
                           .ConfigureAwait(false);
        }
        else
        {
            //we don't know what to do with this.
            var eventArgsUnprocessed = new CanFrameEventArgs(canFrame,
                                                              TimeSpan.Zero);

            await this.RaiseUnprocessedDataReceived(eventArgsUnprocessed)
                      .ConfigureAwait(false);

            if ( !eventArgsUnprocessed.Handled && CANLoggingEnabled )
            {
                // Log at higher verbosity if not handled by any subscriber
                Log.UnprocessedPacket(this.Logger,
                                       canFrame);
            }
        }
    }

    public override string ToString()
    {
        return !IsOpen || string.IsNullOrWhiteSpace(ConnectedPortName) ? Properties.Resource.SerialCanPort_Not_Connected : ConnectedPortName;
    }

    public event EventHandler<CanFrameEventArgs>? PreviewCanFrameReceived;

    public event EventHandler<CanFrameEventArgs>? UnprocessedDataReceived;

    /// <summary>
    /// Virtual so a subclass can intercept each raise; handlers are invoked through InvokeAsync and
    /// awaited.
    /// </summary>
    protected internal virtual async ValueTask RaiseCanDataReceived(CanDataReceivedEventArgs e)
    {
        await CanDataReceived.InvokeAsync(this,
                                          e);
    }

    protected internal virtual async ValueTask RaiseCanErrorReceived(CanErrorReceivedEventArgs e)
    {
        await CanErrorReceived.InvokeAsync(this,
                                           e);
    }

    protected internal virtual async ValueTask RaiseUnprocessedDataReceived(CanFrameEventArgs e)
    {
        await UnprocessedDataReceived.InvokeAsync(this,
                                                  e);
    }

    /// <summary>
    /// The first caller wins the exchange and later calls return at once. Setting ES_CONTINUOUS
    /// alone drops the system-required and away-mode requests made by the power timer.
    /// </summary>
    protected virtual async ValueTask DisposeAsyncCore()
    {
        if ( Interlocked.Exchange(ref _disposed, 1) != 0 )
        {
            return;
        }

        Log.DisposingSerialPort(this.Logger, ConnectedPortName);

        KernalNativeMethods.SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);

        // NOTE - we must dispose of the serial port before the packet processor so that
        // we are not still actively receiving data while the packet processor is getting
        // broken down.
        using ( await _portLock.WaitAsyncAsDisposable() )
        {
            if ( _serialPort != null )
            {
                await _serialPort.DisposeAsync();
            }

            if ( _packetHandler != null )
            {
                await _packetHandler.DisposeAsync();
            }

            if ( _nmtChannel != null )
            {
                await _nmtChannel.DisposeAsync();
            }

            if ( _packetChannel != null )
            {
                await _packetChannel.DisposeAsync();
            }
        }

        // Processors are disposed after the port, parser and channels, when nothing is left to
        // feed them frames.
        foreach ( var processor in _packetProcessors )
        {
            await processor.Value.DisposeAsync();
        }

        if ( _powerStateTimer != null )
        {
            await DisposeResource(_powerStateTimer);
        }

        await DisposeResource(_portLock);

        // Timer supports asynchronous disposal and takes that path; SemaphoreSlim only has
        // Dispose.
        static async ValueTask DisposeResource(IDisposable resource)
        {
            if ( resource is IAsyncDisposable asyncDisposable )
            {
                await asyncDisposable.DisposeAsync();
            }
            else
            {
                resource.Dispose();
            }
        }
    }

    /// <summary>
    ///     Asynchronously invokes an event handler, allowing synchronous handlers to wrap themselves in a task.
    /// </summary>
    /// <param name="e"> The event to raise. </param>
    protected virtual async ValueTask RaiseCanFrameSent(CanFrameEventArgs e)
    {
        await CanFrameSent.InvokeAsync(this,
                                       e);
    }

    /// <summary>
    /// Awaited by ProcessPortData before any routing, so its handlers can claim a frame.
    /// </summary>
    protected virtual async ValueTask RaiseCanFrameReceived(CanFrameEventArgs e)
    {
        await CanFrameReceived.InvokeAsync(this,
                                           e);
    }

    /// <summary>
    /// Raised by ProcessFrames ahead of ProcessPortData; CheckConnection listens here to notice any
    /// traffic.
    /// </summary>
    protected virtual async ValueTask RaisePreviewCanFrameReceived(CanFrameEventArgs e)
    {
        await PreviewCanFrameReceived.InvokeAsync(this,
                                                  e);
    }

    /// <summary>
    /// Skips the reserved check value and 255. Example with reserved value 5: after 4 comes 6.
    /// After 254 the next value is 255, which the byte cast wraps to 0, and the call after that
    /// yields 1.
    /// </summary>
    private byte GetSequenceNumber()
    {
        _sequenceNumber++;

        if ( _sequenceNumber == CheckConnectionSequenceNumber )
        {
            _sequenceNumber++;
        }

        if ( _sequenceNumber == 255 )
        {
            return this._sequenceNumber = ( byte ) ( this._sequenceNumber + 1 );
        }

        return _sequenceNumber;
    }

    /// <summary>
    /// Consumer for both channels. The using block disposes the pending frame on every exit,
    /// recording its queue time even when cancelled or handled early. Preview handlers run first
    /// and may stop the frame; exceptions from them and from ProcessPortData are logged, not
    /// rethrown. Processing duration is recorded only for frames that reach ProcessPortData.
    /// </summary>
    private async Task ProcessFrames(PendingCanFrame pendingFrame, CancellationToken cancellationToken)
    {
        using ( pendingFrame )
        {
            if ( cancellationToken.IsCancellationRequested )
            {
                return;
            }

            var frame = pendingFrame.CanFrame;
            var timestamp = new Timestamp();
            var args = new CanFrameEventArgs(frame,
                                             _parseTimer.Elapsed);

            if ( CANLoggingEnabled )
            {
                Log.IncomingFrame(this.Logger,
                                    frame);
            }

            try
            {
                await this.RaisePreviewCanFrameReceived(args);
            }
            catch ( Exception ex )
            {
                Log.FramePreviewHandlerException(this.Logger,
                                                   ex);
            }

            if ( args.Handled )
            {
                return;
            }

            try
            {
                await this.ProcessPortData(frame);
            }
            catch ( Exception ex )
            {
                Log.FramePortProcessingException(this.Logger,
                                                    ex);
            }

            _metrics.RecordFrameProcessDuration(timestamp.Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Turns modem pin changes into disconnect and reconnect events. CD changes always lead to a
    /// check; other pins are ignored while the port was active in the last second. CheckConnection
    /// is run synchronously on the event's thread.
    /// </summary>
    private void WhenPinChanges(object? sender, SerialPortPinChangedEventArgs e)
    {
        Log.SerialPinChanged(this.Logger,
                             e.EventType);

        if ( e.EventType != SerialPinChange.CDChanged ) //this happens a lot in CO and is not relevant
        {
            // With no parser the receive time falls back to now, so the gap is zero and the change
            // is ignored.
            if ( (DateTime.Now - _lastWrite).TotalSeconds < 1 ||
                 (DateTimeOffset.Now - (_packetHandler?.LastReceiveTime ?? DateTimeOffset.Now)).TotalSeconds < 1 )
            {
                Log.IgnoringPinChange(this.Logger,
                                 e.EventType);

                return;
            }
            
            Log.CheckingOnPinChange(this.Logger,
                                  e.EventType);
        }

        Exception? exception = null;

        if ( _disconnected )
        {
            Thread.Sleep(50); //rarely get disconnect even when still connected
        }

        bool isConnected;

        try
        {
            isConnected = IsOpen && CheckConnection().GetAwaiter() /*allow thread to capture context*/
                                                     .GetResult();
        }
        catch ( Exception ex )
        {
            isConnected = false;

            Log.FailedCheckAfterPinChange(this.Logger,
                                           ex);
            exception = ex;
        }

        // A failed check raises SerialDisconnect every time, carrying the caught exception or a
        // generic one, queued on the thread pool so this handler does not wait for subscribers.
        if ( !isConnected )
        {
            Log.NotConnectedAfterPinChange(this.Logger,
                                         e.EventType);

            TaskExtensions.SafeFireAndForget(Task.Run(() => RaiseCanErrorReceived(new CanErrorReceivedEventArgs(CanError.SerialDisconnect,
                                                                                                    null,
                                                                                                    exception ?? new Exception(Properties.Resource
                                                                                                                                  .SerialCanPort_WhenPinChanges_Failed_to_find_connection_after_serial_pin_change)))));
            _disconnected = true;

            return;
        }

        // Only the change from disconnected to connected raises SerialReconnect; a good check with
        // no earlier disconnect raises nothing.
        if ( !_disconnected )
        {
            return;
        }

        _disconnected = false;

        Log.ReconnectedSerialPort(this.Logger);

        TaskExtensions.SafeFireAndForget(Task.Run(() => RaiseCanErrorReceived(new CanErrorReceivedEventArgs(CanError.SerialReconnect,
                                                                                                null))));
    }

    /// <summary>
    /// Asks Windows to keep the system running and allow away mode; ES_CONTINUOUS keeps the request
    /// in force until DisposeAsyncCore clears it.
    /// </summary>
    private void WhenPowerStateTimerTicks(object? state)
    {
        KernalNativeMethods.SetThreadExecutionState(EXECUTION_STATE.ES_AWAYMODE_REQUIRED |
                                                     EXECUTION_STATE.ES_CONTINUOUS |
                                                     EXECUTION_STATE.ES_SYSTEM_REQUIRED
        );
    }

    /// <summary>
    /// Wait(0) tests the detection lock without blocking: if a check holds it, the error is only
    /// logged as a warning. Otherwise the lock is held while the PortError event is queued and
    /// released in the finally.
    /// </summary>
    private void WhenSerialPortErrorReceived(object? sender, SerialPortErrorReceivedEventArgs e)
    {
        var portName = _serialPort?.PortName ?? "unknown";

        if ( !_detectionLock.Wait(0) )
        {
            Log.SerialPortWarning(this.Logger,
                                 e.EventType,
                                 portName);

            Log.SerialPortErrorDuringDetection(this.Logger);

            return;
        }

        try
        {
            Log.SerialPortError(this.Logger,
                                 e.EventType,
                                 portName);

            TaskExtensions.SafeFireAndForget(Task.Run(() => RaiseCanErrorReceived(new CanErrorReceivedEventArgs(CanError.PortError,
                                                                                                    null,
                                                                                                    new
                                                                                                        IOException($"Serial error {e.EventType} occurred on {portName}")))));
        }
        finally
        {
            _detectionLock.Release();
        }
    }

    /// <summary>
    /// Stamps _lastWrite before writing. With no port this throws InvalidOperationException
    /// synchronously rather than returning a faulted task.
    /// </summary>
    private ValueTask Write(byte[] canPacket)
    {
        _lastWrite = DateTime.Now;

        return ( _serialPort ?? throw new InvalidOperationException("The port is unavailable") ).Write(canPacket);
    }

    private static partial class Log
    {
        /// <summary>
        /// Each attribute lets the logging source generator write the method body, so level,
        /// template and placeholders live only here; a format such as {Receiver:X2} prints a byte
        /// as two hex digits.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Opening CAN port {Port}")]
        public static partial void OpeningCanPort(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Serial port was previously opened and may not have been properly disposed.")]
        public static partial void PreviouslyOpenedWarning(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "CAN packet processing error occurred")]
        public static partial void CanPacketProcessingError(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Information, Message = "Port order {Ports}")]
        public static partial void PortOrder(ILogger logger, string ports);

        [LoggerMessage(Level = LogLevel.Information, Message = "Attempting connection on {Port}")]
        public static partial void AttemptingConnection(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Failed to communicate on port {Port}")]
        public static partial void FailedToCommunicate(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Failed to open on port {Port}")]
        public static partial void FailedToOpen(ILogger logger, Exception exception, string port);

        [LoggerMessage(Level = LogLevel.Information, Message = "Opening CAN connection on {Port}")]
        public static partial void OpeningCanConnection(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to find CAN port or unauthorized access")]
        public static partial void OpenUnauthorized(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to find CAN port due to invalid argument")]
        public static partial void OpenArgumentError(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Information, Message = "Connected to CAN via {Communication} on {Port}")]
        public static partial void Connected(ILogger logger, string communication, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Detecting connected modules")]
        public static partial void DetectingModules(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Finished can port open {Port}")]
        public static partial void FinishedCanPortOpen(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "No Packet processor exists yet for {Receiver:X2}")]
        public static partial void NoPacketProcessorExists(ILogger logger, byte receiver);

        [LoggerMessage(Level = LogLevel.Information, Message = "Already attempted communication to {Receiver:X2} but yet to receive a response.  Sending {CommandId:X2} from {Sender:X2}")]
        public static partial void AlreadyAttemptedCommunication(ILogger logger, byte receiver, short commandId, byte sender);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Attempted to send can data to {Receiver:X2} the address was not registered as a module we are communicating with")]
        public static partial void AttemptedSendToUnknown(ILogger logger, byte receiver);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Checking communication on port {Port}")]
        public static partial void CheckingCommunication(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Can data received. No need to send detection packet")]
        public static partial void CanDataReceivedNoNeed(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to write to port {Port}")]
        public static partial void FailedWriteWarning(ILogger logger, Exception ex, string port);

        [LoggerMessage(Level = LogLevel.Error, Message = "Forcing port closure")]
        public static partial void ForcingPortClosure(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "CAN data detection timed out")]
        public static partial void CanDetectionTimeout(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to check connection on CAN port")]
        public static partial void FailedCheckConnection(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to send can frame {Frame} because it is invalid")]
        public static partial void InvalidCanFrame(ILogger logger, CanFrame frame);

        [LoggerMessage(Level = LogLevel.Debug, Message = "OUT: {Frame}")]
        public static partial void OutgoingFrame(ILogger logger, CanFrame frame);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Disposing Serial Port {Port}")]
        public static partial void DisposingSerialPort(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Error, Message = "CAN frame received event handler caused an exception")]
        public static partial void FrameReceivedHandlerException(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Error, Message = "Received invalid CAN packet: {Frame}")]
        public static partial void ReceivedInvalidCanPacket(ILogger logger, CanFrame frame);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Inter-node IN: {PacketType} {Frame}")]
        public static partial void InterNodeIn(ILogger logger, PacketType packetType, CanFrame frame);

        [LoggerMessage(Level = LogLevel.Information, Message = "Adding new CAN packet processor for {Id:X2}")]
        public static partial void AddingNewPacketProcessor(ILogger logger, byte id);

        [LoggerMessage(Level = LogLevel.Warning, Message = "No packet processor found for module {Id:X2} to process packet: {Frame}")]
        public static partial void NoPacketProcessorFound(ILogger logger, byte id, CanFrame frame);

        [LoggerMessage(Level = LogLevel.Information, Message = "Detected Available modules: {Addresses}.  Detection time {DetectionElapsed:N1} ms. Time to first receive {Elapsed:N1} ms")]
        public static partial void DetectedAvailableModules(ILogger logger, string addresses, double detectionElapsed, double elapsed);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Unprocessed packet: {Frame}")]
        public static partial void UnprocessedPacket(ILogger logger, CanFrame frame);

        [LoggerMessage(Level = LogLevel.Error, Message = "CAN frame preview event handler caused an exception")]
        public static partial void FramePreviewHandlerException(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Error, Message = "CAN frame port data processing caused an exception")]
        public static partial void FramePortProcessingException(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Information, Message = "Serial pin changed: {EventType}")]
        public static partial void SerialPinChanged(ILogger logger, SerialPinChange eventType);

        [LoggerMessage(Level = LogLevel.Debug, Message = "The port was active within the last 1 second.  Ignoring pin changed: {EventType}")]
        public static partial void IgnoringPinChange(ILogger logger, SerialPinChange eventType);

        [LoggerMessage(Level = LogLevel.Information, Message = "The port is not busy.  Checking connection even on pin changed {EventType}")]
        public static partial void CheckingOnPinChange(ILogger logger, SerialPinChange eventType);

        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to check connection after pin change event")]
        public static partial void FailedCheckAfterPinChange(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Error, Message = "Not connected after pin changed: {EventType}")]
        public static partial void NotConnectedAfterPinChange(ILogger logger, SerialPinChange eventType);

        [LoggerMessage(Level = LogLevel.Information, Message = "Reconnected serial port")]
        public static partial void ReconnectedSerialPort(ILogger logger);

        /// <summary>
        /// Paired with SerialPortWarning: during a check the error is logged at Warning level with
        /// this note instead of SerialPortError at Error level.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Serial port error will not be propagated because it occurred during a connection detection")]
        public static partial void SerialPortErrorDuringDetection(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "Serial error {SerialError} occurred on {Port}")]
        public static partial void SerialPortError(ILogger logger, SerialError serialError, string port);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Serial error {SerialError} occurred on {Port}")]
        public static partial void SerialPortWarning(ILogger logger, SerialError serialError, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "IN: {Frame}")]
        public static partial void IncomingFrame(ILogger logger, CanFrame frame);
    }

    private sealed partial class PendingCanFrame : IDisposable
    {
        private readonly DotNext.Diagnostics.Timestamp _timestamp;
        private readonly ELBELIA.Devices.CAN.SerialCanPortMetrics _metrics;

        /// <summary>
        /// Counts the frame as pending and starts its timer in the same step, so the value passed
        /// on Dispose is the time from ReceiveCanFrame until processing finished or the frame was
        /// dropped.
        /// </summary>
        public PendingCanFrame(CanFrame canFrame, ELBELIA.Devices.CAN.SerialCanPortMetrics metrics)
        {
            this.CanFrame = canFrame;
            this._metrics = metrics;
            this._metrics.RecordPendingFrame();
            this._timestamp = new Timestamp();
        }

        public CanFrame CanFrame { get; }

        /// <summary>
        /// Counts the frame as completed with the time it was pending.
        /// </summary>
        public void Dispose() => _metrics.RecordCompletedFrame(_timestamp.ElapsedMilliseconds);
    }

}
