/*
 * Handles kernel TPDO4 frames from one VCG module node. CAN status frames update five byte-valued
 * properties that live in the module's property store, and debug-stream frames have their payload
 * bytes written into a pipe. A background task, started in the constructor, reads that pipe,
 * splits the bytes into newline-terminated ASCII lines, raises DebugStreamDataReceived and logs
 * each line. Reset zeroes the status values and the warning throttle, and DisposeAsyncCore cancels
 * the reader and waits for it to finish.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using Microsoft.Extensions.Logging;
namespace ELBELIA.Devices.VCG.Commands
{
    public class Tpdo4KernelCommand : VCGCommand
    {
        /// <summary>
        /// Cancelled only in DisposeAsyncCore, which ends the ReadDebugData loop through the
        /// OperationCanceledException it catches.
        /// </summary>
        private readonly CancellationTokenSource _debugDataCancellationTokenSource;

        /// <summary>
        /// With useSynchronizationContext false, pipe continuations do not post back to a captured
        /// synchronization context.
        /// </summary>
        private readonly Pipe _debugDataPipe;

        /// <summary>
        /// Awaited on disposal so the reader has completed its PipeReader before disposal returns.
        /// </summary>
        private readonly Task _debugDataReaderTask;

        /// <summary>
        /// Measures time since the last CAN error notification sent to the device; while it is not
        /// running, the next notification is not throttled.
        /// </summary>
        private readonly Stopwatch _timer = new Stopwatch();

        private readonly VCGHardwareModule _module;

        /// <summary>
        /// ReceiverNodeId is the module address, so replies from that node reach ProcessReply.
        /// </summary>
        public Tpdo4KernelCommand(VCGHardwareModule module, byte address, ILoggerFactory loggerFactory)
            : base(VCG.GetKernelCommandKey(address, 1152), module, loggerFactory)
        {
            ReceiverNodeId = address;
            _module = module;

            var system = new DevicePropertyGrouping("System", _module.DisplayName);

            // The property values are stored by name in the module, not in fields here; only
            // CanErrorCode and the two error counts are also marked diagnostic under the "System"
            // grouping.
            _module.RegisterDetachedProperty<byte>(nameof(CanStatus), new DevicePropertyMetadata(Resource.CANStatus), new DevicePropertyValueMetadata());
            _module.RegisterDetachedProperty<byte>(nameof(CanArbitration), new DevicePropertyMetadata(Resource.CAN_Arbitration), new DevicePropertyValueMetadata());
            _module.RegisterDetachedProperty<byte>(nameof(CanErrorCode), new DevicePropertyMetadata(Resource.CAN_Error_Code), new DevicePropertyValueMetadata()).AsDiagnostic(system);
            _module.RegisterDetachedProperty<byte>(nameof(ReceiveErrorCount), new DevicePropertyMetadata(Resource.Receive_Error_Count), new DevicePropertyValueMetadata()).AsDiagnostic(system);
            _module.RegisterDetachedProperty<byte>(nameof(TransmitErrorCount), new DevicePropertyMetadata(Resource.Transmit_Error_Count), new DevicePropertyValueMetadata()).AsDiagnostic(system);

            _debugDataCancellationTokenSource = new CancellationTokenSource();
            _debugDataPipe = new Pipe(new PipeOptions(useSynchronizationContext: false));
            // The reader starts immediately; its line logging uses a logger with the "VCG"
            // category, while reader failures go to the command's own Logger.
            _debugDataReaderTask = Task.Run(() => ReadDebugData(_debugDataPipe.Reader, loggerFactory.CreateLogger("VCG"), _debugDataCancellationTokenSource.Token));
        }

        public byte CanArbitration
        {
            get => _module.GetValue<byte>(nameof(CanArbitration));
            private set => _module.SetValue(value, nameof(CanArbitration));
        }

        public byte CanErrorCode
        {
            get => _module.GetValue<byte>(nameof(CanErrorCode));
            private set => _module.SetValue(value, nameof(CanErrorCode));
        }

        public byte CanStatus
        {
            get => _module.GetValue<byte>(nameof(CanStatus));
            private set => _module.SetValue(value, nameof(CanStatus));
        }

        /// <summary>
        /// Receive-only: it handles replies and sends nothing, as SendData is null.
        /// </summary>
        public override bool IsHandler => true;

        public byte ReceiveErrorCount
        {
            get => _module.GetValue<byte>(nameof(ReceiveErrorCount));
            private set => _module.SetValue(value, nameof(ReceiveErrorCount));
        }

        public override CanData? SendData => null;

        public byte TransmitErrorCount
        {
            get => _module.GetValue<byte>(nameof(TransmitErrorCount));
            private set => _module.SetValue(value, nameof(TransmitErrorCount));
        }

        protected override CanCommandType Type => CanCommandType.Normal;

        public event EventHandler<ModuleDebugStreamDataEventArgs>? DebugStreamDataReceived;

        /// <summary>
        /// Takes only unhandled Tpdo4 frames with at least one data byte whose bit 7 is set; that
        /// byte selects the subindex. Other frames stay unhandled for other handlers, and an
        /// unknown subindex is logged but also left unhandled.
        /// </summary>
        public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            if (!args.Handled && args.Data.PacketType == PacketType.Tpdo4)
            {
                var data = args.Data;
                if (data.Data != null && data.Data.Length > 0 && data.Data[0].IsBitSet(7))
                {
                    switch ((VCG.Tpdo4)data.Data[0])
                    {
                        case VCG.Tpdo4.CanStatus:
                            ParseCanStatus(data);

                            args.Handled = true;
                            break;
                        case VCG.Tpdo4.DebugStreamData:
                            // Awaited so the bytes are in the pipe before the frame is marked
                            // handled; the flush can wait if the reader falls behind the pipe's
                            // pause threshold.
                            await ParseDebugStreamData(data);

                            args.Handled = true;
                            break;
                        default:
                            Logger.LogError("Unexpected kernel TPDO4 index: {0} data: {1}", data.Index, data);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Stopping the timer makes the first CAN error notification after a reset go out
        /// immediately.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            CanStatus = 0;
            CanArbitration = 0;
            CanErrorCode = 0;
            TransmitErrorCount = 0;
            ReceiveErrorCount = 0;

            _timer.Reset();
        }

        /// <summary>
        /// The base cleanup runs first; then the reader is cancelled and awaited so no
        /// DebugStreamDataReceived event follows disposal.
        /// </summary>
        protected override async ValueTask DisposeAsyncCore()
        {
            await base.DisposeAsyncCore();

            _debugDataCancellationTokenSource.Cancel();
            await _debugDataReaderTask;
        }

        /// <summary>
        /// Expects the layout byte 1 status, byte 2 arbitration, byte 3 error code, byte 4 receive
        /// count, byte 5 transmit count. Only changes are reported, and device notifications are
        /// throttled.
        /// </summary>
        private void ParseCanStatus(CanData canData)
        {
            CanStatus = canData.Data[1];
            CanArbitration = canData.Data[2];

            var newCanErrorCode = canData.Data[3];

            var reportableError = false;

            if (CanErrorCode != newCanErrorCode)
            {
                reportableError = true;

                // Logged before the assignment so the message names the old code, e.g. 0x12
                // changing to 0 logs "12 was cleared".
                if (newCanErrorCode == 0)
                {
                    Logger.LogInformation("CAN error code {0:X2} was cleared", CanErrorCode);
                }

                CanErrorCode = newCanErrorCode;
            }

            if (canData.Data[4] != ReceiveErrorCount)
            {
                reportableError = true;

                ReceiveErrorCount = canData.Data[4];
            }

            if (canData.Data[5] != TransmitErrorCount)
            {
                TransmitErrorCount = canData.Data[5];

                reportableError = true;
            }

            // An unchanged frame produces no log and no notification.
            if (!reportableError)
            {
                return;
            }

            // When every value has changed back to zero, only the "cleared" message above is
            // written.
            if (newCanErrorCode > 0 || ReceiveErrorCount > 0 || TransmitErrorCount > 0)
            {
                Logger.LogWarning("Module {0:X2} CAN error status: {1:X2} RX: {2} TX: {3}", canData.Sender, newCanErrorCode, ReceiveErrorCount, TransmitErrorCount);
            }

            // A non-zero error code with both counts at zero is logged but never notified to the
            // device.
            if (ReceiveErrorCount == 0 && TransmitErrorCount == 0)
            {
                return;
            }

            // At most one notification per ten seconds, and the timer restarts only when one is
            // sent: errors at 0 s notify, at 4 s are suppressed, and at 11 s notify again.
            if (_timer.Elapsed.TotalSeconds > 10 || !_timer.IsRunning)
            {
                if (_module.IsEnabled && _module.Heartbeat.BootWasMonitored)
                {
                    _timer.Restart();

                    Device.NotifyWarningOccurred(new WarningEventArgs(Resource.CANErrorsMessage));
                }
            }
        }

        private async Task ParseDebugStreamData(CanData data)
        {
            // Byte 1 gives the payload length and the payload starts at byte 2; Take caps it at
            // the bytes present. For example, [index, 3, 'a', 'b', '\n'] writes "ab\n".
            var length = data.Data[1];

            _ = await _debugDataPipe.Writer.WriteAsync(data.Data.Skip(2).Take(length).ToArray());
        }

        /// <summary>
        /// Each pass parses the complete lines in the buffered data and advances past them, leaving
        /// a partial line buffered until more bytes arrive.
        /// </summary>
        private async Task ReadDebugData(PipeReader reader, ILogger logger, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var result = await reader.ReadAsync(token);

                    var buffer = result.Buffer;

                    var position = ParseBufferSequence(buffer, result.IsCompleted);

                    reader.AdvanceTo(position);

                    // Ends the loop once the writer side has completed and the remaining data is
                    // parsed.
                    if (result.IsCompleted)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other exceptions end reading, are logged, and complete the reader with the
                // error.
                Logger.LogError(ex, "Module debug data reader failed");

                await reader.CompleteAsync(ex);
            }
            finally
            {
                // Runs on every exit path, including cancellation.
                await reader.CompleteAsync();
            }

            // Returns the position just after the last consumed line; that position is what
            // AdvanceTo marks as consumed.
            SequencePosition ParseBufferSequence(ReadOnlySequence<byte> sequence, bool isCompleted)
            {
                var sequenceReader = new SequenceReader<byte>(sequence);

                while (!sequenceReader.End)
                {
                    // With advancePastDelimiter true, the span excludes the 0x0A byte and the
                    // reader moves past it; if no 0x0A is found, the position does not move.
                    if (sequenceReader.TryReadTo(out ReadOnlySpan<byte> buffer, 0x0A, true))
                    {
                        var count = buffer.Length;
                        // ignore null string or empty lines
                        if (count >= 1 && (count != 1 || buffer[count - 1] != '\r'))
                        {
                            // Zero-length lines and a lone '\r' are skipped by the check above;
                            // "OK\r" is trimmed to "OK".
                            var data = buffer[count - 1] == '\r' ? buffer.Slice(0, count - 1) : buffer;

                            // Encoding.ASCII turns bytes above 0x7F into '?'.
                            var debugData = System.Text.Encoding.ASCII.GetString(data.ToArray());

                            // Raised on the background reader task, not on the thread that called
                            // ProcessReply.
                            DebugStreamDataReceived?.Invoke(this, new ModuleDebugStreamDataEventArgs(debugData));

                            logger.LogDebug("[Module] {0}", debugData);
                        }
                    }
                    else if (isCompleted)
                    {
                        // Last string of data.
                        sequenceReader.Advance(sequenceReader.Remaining);

                        // The unterminated tail has been skipped without being raised, so the
                        // returned position covers the whole buffer.
                        break;
                    }
                    else
                    {
                        // Stops at the partial line, so for "ab\ncd" only "ab\n" is consumed and
                        // "cd" waits for its newline.
                        break;
                    }
                }

                return sequenceReader.Position;
            }
        }
    }
}
