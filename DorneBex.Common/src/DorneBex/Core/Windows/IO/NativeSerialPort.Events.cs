/*
 * Runs the reader thread, which keeps one WaitCommEvent and one ReadFile outstanding on the port.
 * It blocks on their events together with the shared disable event. Completed reads go straight to
 * the data receiver, while comm events raise PinChanged and ErrorReceived and update metrics. On a
 * fault the reader also stops the writer and, if no other caller holds the connection lock, closes
 * the port itself. ReleaseHandle closes the port handle for the shutdown paths.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;
using DotNext;
using DotNext.Diagnostics;
using DotNext.Threading.Tasks;
using DorneBex.Core.IO.Ports;
using Microsoft.Extensions.Logging;

using static Windows.Win32.PInvoke;

using Windows.Win32;
using Windows.Win32.Devices.Communication;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Microsoft.Win32.SafeHandles;

using SafeFileHandle = Microsoft.Win32.SafeHandles.SafeFileHandle;

namespace DorneBex.Core.Windows.IO;

public partial class NativeSerialPort
{
    private void HandleSerialErrors(SerialPortMetrics metrics, CLEAR_COMM_ERROR_FLAGS errors)
    {
        // The CLEAR_COMM_ERROR_FLAGS bits are cast directly to SerialError without translation.
        var error = (SerialError)errors;
        metrics.RecordReadError(error);
        ErrorReceived?.Invoke(this, new SerialPortErrorReceivedEventArgs(error));
    }

    private void HandleSerialEvents(SerialPortMetrics metrics, COMM_EVENT_MASK events, ref COMSTAT stat)
    {
        var signalEvent = events & (COMM_EVENT_MASK.EV_BREAK | COMM_EVENT_MASK.EV_CTS | COMM_EVENT_MASK.EV_DSR |
                                    COMM_EVENT_MASK.EV_RING | COMM_EVENT_MASK.EV_RLSD);
        // PinChanged is raised for any line-change event bit, and also whenever a CTS, DSR or RLSD
        // hold is reported with no event bit set.
        if (signalEvent != 0 || stat.CtsHold || stat.DsrHold || stat.RlsdHold)
        {
            var pinChanged = new SerialPortPinChangedEventArgs(
                (SerialPinChange)signalEvent,
                stat.RlsdHold,
                stat.CtsHold,
                stat.DsrHold);

            PinChanged?.Invoke(this, pinChanged);
        }

        if ((events & COMM_EVENT_MASK.EV_RX80FULL) == COMM_EVENT_MASK.EV_RX80FULL)
            metrics.RecordBuffer80();

        CDHolding = stat.RlsdHold;
    }

    private unsafe void ReadContinuously(
        SafeFileHandle handle,
        SafeFileHandle disableEvent,
        SerialPortMetrics metrics,
        CancellationToken token)
    {
        var mask =
            COMM_EVENT_MASK.EV_BREAK | COMM_EVENT_MASK.EV_CTS | COMM_EVENT_MASK.EV_DSR |
            COMM_EVENT_MASK.EV_ERR | COMM_EVENT_MASK.EV_RING | COMM_EVENT_MASK.EV_RLSD |
            COMM_EVENT_MASK.EV_RX80FULL;

        // These flags record whether each reference was taken, so the outer finally releases only
        // what was added.
        var handleAdded = false;
        var disableEventAdded = false;
        var faulted = false;

        try
        {
            // Adding a reference keeps each handle from being closed by another thread while its
            // raw value is used in native calls.
            handle.DangerousAddRef(ref handleAdded);
            if (!handleAdded)
                throw new InvalidOperationException("Registering the port handle failed");

            disableEvent.DangerousAddRef(ref disableEventAdded);
            if (!disableEventAdded)
                throw new InvalidOperationException("Registering the disable event failed");

            var disableHandle = new HANDLE(disableEvent.DangerousGetHandle());

            // If SetCommMask fails, no comm events are awaited and the loop only reads and watches
            // for disable.
            var isMaskChanged = SetCommMask(handle, mask);

            // The buffer stays pinned for the whole loop because the kernel writes into it after
            // ReadFile returns pending.
            using var buffer = MemoryPool<byte>.Shared.Rent(4096);
            using var bufferPin = buffer.Memory.Pin();
            // Both events are manual-reset and start unset; the overlapped calls signal them on
            // completion.
            using var wait = CreateEvent(default, true, false, null);
            using var read = CreateEvent(default, true, false, null);

            var waitOverlapped = new NativeOverlapped();
            var readOverlappedEvent = new HANDLE(read.DangerousGetHandle());
            var readOverlapped = new NativeOverlapped { EventHandle = readOverlappedEvent };
            HANDLE[] waitHandles;
            // The wait indexes depend on the mask. With it, 0 is the comm event, 1 the read and 2
            // disable; without it, 0 is the read and 1 disable. The guarded switch cases below
            // match these two layouts.
            if (isMaskChanged)
            {
                var waitMaskChangedEvent = new HANDLE(wait.DangerousGetHandle());
                waitOverlapped.EventHandle = waitMaskChangedEvent;
                waitHandles = [ waitMaskChangedEvent, readOverlappedEvent, disableHandle ];
            }
            else
            {
                waitHandles = [ readOverlappedEvent, disableHandle ];
            }

            // These flags keep exactly one WaitCommEvent and one ReadFile pending; each call is
            // reissued only after its completion has been handled.
            var waitingCommEvent = false;
            var readingCommEvent = false;
            var isDisabling = false;
            var portHandle = new HANDLE(handle.DangerousGetHandle());

            try
            {
                while (!token.IsCancellationRequested && !isDisabling)
                {
                    var readLoopInterval = new Timestamp();

                    if (isMaskChanged && !waitingCommEvent)
                    {
                        // On completion the kernel writes the events that occurred into the local
                        // mask, and HandleSerialEvents then reads them from it.
                        CheckError(WaitCommEvent(handle, ref mask, &waitOverlapped), nameof(WaitCommEvent));
                        waitingCommEvent = true;
                    }

                    if (!readingCommEvent)
                    {
                        CheckError(ReadFile(handle, buffer.Memory.Span, null, &readOverlapped), nameof(ReadFile));
                        readingCommEvent = true;
                    }

                    // This is an alertable wait with a 10 second limit. If no data, comm event or
                    // disable signal arrives in that time, the TimeoutException below ends the
                    // reader as a fault.
                    var signal = WaitForMultipleObjectsEx(waitHandles, false, ReadTimeoutMilliseconds, true);
                    metrics.RecordReadWake();

                    switch (signal)
                    {
                        case WAIT_EVENT.WAIT_OBJECT_0 + 0 when isMaskChanged: // Mask changed
                        {
                            CheckError(GetOverlappedResult(handle, waitOverlapped, out _, false), nameof(GetOverlappedResult));

                            var stat = new COMSTAT();
                            CLEAR_COMM_ERROR_FLAGS errors;
                            // ClearCommError reads and clears the port's error flags and fills
                            // stat with the hold bits used for PinChanged and CDHolding.
                            CheckError(ClearCommError(handle, &errors, &stat), nameof(ClearCommError),
                                WIN32_ERROR.NO_ERROR, WIN32_ERROR.ERROR_INVALID_PARAMETER);

                            HandleSerialEvents(metrics, mask, ref stat);

                            if (errors != 0)
                                HandleSerialErrors(metrics, errors);

                            waitingCommEvent = false;

                            break;
                        }

                        case WAIT_EVENT.WAIT_OBJECT_0 + 0: // Port read -- systems without events
                        case WAIT_EVENT.WAIT_OBJECT_0 + 1u when isMaskChanged: // Port read
                        {
                            var readStopwatch = new Timestamp();

                            // Waits for the read to finish. A zero-byte result only clears the
                            // flag so ReadFile is reissued, and the loop-duration metric is
                            // skipped.
                            CheckError(GetOverlappedResult(handle, readOverlapped, out var bytes, true), nameof(GetOverlappedResult));
                            readingCommEvent = false;
                            if (bytes <= 0)
                                continue;

                            metrics.RecordRead((int)bytes, readStopwatch.Elapsed.TotalMilliseconds);

                            // The receiver gets a span over the shared buffer and must copy
                            // whatever it keeps, because the next ReadFile overwrites it.
                            var target = _dataReceiver;
                            if (target is not null)
                            {
                                var payload = buffer.Memory.Slice(0, (int) bytes);
                                target.ReceiveData(payload.Span);
                            }

                            break;
                        }

                        case WAIT_EVENT.WAIT_OBJECT_0 + 2u when isMaskChanged: // Stop read task -- only for event driven systems
                        case WAIT_EVENT.WAIT_OBJECT_0 + 1u:
                        {
                            isDisabling = true;
                            break;
                        }

                        case WAIT_EVENT.WAIT_TIMEOUT: // Timed out
                        {
                            throw new TimeoutException("The serial port timed out waiting for an event");
                        }

                        case WAIT_EVENT.WAIT_FAILED: // Failure
                        {
                            isDisabling = true;
                            ErrorReceived?.Invoke(this,
                                new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));
                            break;
                        }
                    }

                    metrics.RecordReadLoopDuration(readLoopInterval.Elapsed.TotalMilliseconds);
                }
            }
            finally
            {
                try
                {
                    // Pending calls are cancelled and awaited before the overlapped structs,
                    // events and pinned buffer go out of scope, so the kernel never writes into
                    // released memory.
                    if (waitingCommEvent)
                    {
                        _ = CancelIoEx(portHandle, &waitOverlapped);
                        _ = GetOverlappedResult(handle, waitOverlapped, out _, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.OverlappedDrainError(Logger, ex, "WaitCommEvent");
                }

                try
                {
                    if (readingCommEvent)
                    {
                        _ = CancelIoEx(portHandle, &readOverlapped);
                        _ = GetOverlappedResult(handle, readOverlapped, out _, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.OverlappedDrainError(Logger, ex, "ReadFile");
                }
            }
        }
        catch (Exception ex)
        {
            // Any fault, including the wait timeout, runs CancelIo to stop the writer and set the
            // disable event, then reports ReadFail.
            Log.ReadLoopError(Logger, ex);

            faulted = true;
            CancelIo();

            ErrorReceived?.Invoke(this, new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));
        }
        finally
        {
            if (disableEventAdded)
                disableEvent.DangerousRelease();

            if (handleAdded)
                handle.DangerousRelease();

            // Completion is signalled before the lock is tried, so a Disable caller that holds the
            // lock and awaits this task can go on.
            _readerCompletion?.TrySetResult(true);

            // Wait(0) never blocks. If another caller holds the connection lock, that caller
            // closes the port; otherwise the reader waits up to four seconds for the writer and
            // closes the port itself.
            if (faulted && _connectionLock.Wait(0))
            {
                try
                {
                    if (IsOpen)
                    {
                        try
                        {
                            _writerThread?.Join(TimeSpan.FromSeconds(4));
                        }
                        catch (Exception ex)
                        {
                            Log.WriterStopError(Logger, ex);
                        }

                        CloseOpenedPort();
                    }
                }
                finally
                {
                    _connectionLock.Release();
                }
            }
        }
    }

    private void ReleaseHandle()
    {
        if (_handle is null)
            return;

        try
        {
            // Errors are swallowed. The field keeps the closed handle, which GetHandle sees as
            // closed and replaces.
            _handle.Close();
            _handle.Dispose();
        }
        catch (Exception)
        {
            // Ignore error closing handle
        }
    }
}
