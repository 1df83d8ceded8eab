using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.RegularExpressions;
using AsyncAwaitBestPractices;
using DotNext;
using DotNext.Diagnostics;
using DotNext.Runtime.InteropServices;
using DotNext.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Microsoft.Win32.SafeHandles;
using static DorneBex.Core.IO.Ports.FtdiD2xxPort.FtdiNative;

namespace DorneBex.Core.IO.Ports;

/// <summary>
/// Represent a serial port device that uses the <see href="https://ftdichip.com/drivers/d2xx-drivers/">FTDI D2XX direct driver</see>.
/// </summary>
public partial class FtdiD2xxPort(ILogger<FtdiD2xxPort> logger) : ISerialPort
{
    /// <summary>
    /// FTDI port identifier prefix.
    /// </summary>
    /// <remarks>Used to indicate that the specified port should be opened using FTDI.</remarks>
    public const string FtdiPortIdentifierPrefix = "ftdi:";
    /// <summary>
    /// FTDI buffer size.
    /// </summary>
    public const int FtdiBufferSize = 16 * 1024;

    // Our "80% full" threshold (13107 bytes)
    private static readonly int FtdiBufferSize80 = (int)(FtdiBufferSize * 0.80);

    // Static cached value to ensure we only call the native function once per app lifetime
    static readonly Lazy<uint> FtdiLibraryVersion = new(() =>
    {
        try
        {
            // This throws without a logger, and the catch turns any failure, a missing native
            // library included, into the sentinel.
            CheckError(FT_GetLibraryVersion(out var version), nameof(FT_GetLibraryVersion));
            return version;
        }
        catch
        {
            // IsFtdiD2xxAvailable compares against this same value, so a real library version
            // equal to it would read as unavailable.
            return 0xFFFFFFFF; // Sentinel value indicating "unavailable" or "error"
        }
    });

    private FtdiSafeHandle? _deviceHandle;
    private CancellationTokenSource? _ioCancellationTokenSource;
    private SerialPortMetrics? _metrics;
    private readonly SemaphoreSlim _connectionLock = new(1, 1);

    private TaskCompletionSource<bool>? _readerCompletion;
    private Thread? _readerThread;

    private TaskCompletionSource<bool>? _writerCompletion;
    private BlockingCollection<WriteRequest>? _writeRequests;
    private Thread? _writerThread;

    private const int DefaultBaudRate = 115200;
    private const int ReadTimeoutMilliseconds = 10_000;
    private const int WriteTimeoutMilliseconds = 1000;
    private const uint ReadBufferSize = FtdiBufferSize;

    /// <summary>
    /// Initializes <see cref="FtdiD2xxPort"/>.
    /// </summary>
    /// <param name="portName">Port Name.</param>
    /// <param name="baudRate">Baud Rate.</param>
    /// <param name="logger"><see cref="ILogger"/>.</param>
    public FtdiD2xxPort(string portName, int baudRate, ILogger<FtdiD2xxPort> logger) : this(logger)
    {
        PortName = portName;
        BaudRate = baudRate;
    }

    /// <summary>
    /// <see cref="ILogger"/>.
    /// </summary>
    protected ILogger<FtdiD2xxPort> Logger { get; } = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <inheritdoc/>
    public string? PortName { get; set; } = string.Empty;

    /// <inheritdoc/>
    public int BaudRate { get; set; } = DefaultBaudRate;

    /// <inheritdoc/>
    public bool IsOpen { get; private set; }

    /// <inheritdoc/>
    public event EventHandler<SerialPortErrorReceivedEventArgs>? ErrorReceived;

    /// <inheritdoc/>
    public event EventHandler<SerialPortPinChangedEventArgs>? PinChanged
    {
        add { }
        remove { }
    }

    /// <inheritdoc/>
    public event EventHandler<SerialPortChangedEventArgs>? PortChanged;

    /// <inheritdoc/>
    public bool CDHolding => false;

    /// <inheritdoc/>
    public bool BreakState => false;

    /// <inheritdoc/>
    public async Task Enable(ISerialDataReceiver serialDataReceiver)
    {
        await _connectionLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            if (IsOpen)
            {
                return;
            }

            // Validate the port name
            if (string.IsNullOrWhiteSpace(PortName))
            {
                throw new InvalidOperationException("The port name is empty");
            }

            // Open the device
            var deviceHandle = OpenDevice();
            _deviceHandle = deviceHandle;

            ConfigureDevice(deviceHandle);

            // Reset metrics
            _metrics = new SerialPortMetrics(PortName);
            _metrics.RecordPortOpened();

            // Create the reader thread
            _readerCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ioCancellationTokenSource = new CancellationTokenSource();
            // The reader and writer both capture the local deviceHandle and the token, so a later
            // Disable that nulls or replaces the fields cannot change the handle a running loop
            // uses; the handle is closed only after both loops have been given up to 4 seconds to
            // exit.
            _readerThread = new Thread(() => ReadContinuously(deviceHandle, serialDataReceiver, _metrics!, _ioCancellationTokenSource.Token))
            {
                Name = $"FtdiD2xx Read {PortName}",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _readerThread.Start();

            // Create the writer thread
            _writerCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _writeRequests = new BlockingCollection<WriteRequest>();
            _writerThread = new Thread(() => WriteContinuously(deviceHandle, _writeRequests, _metrics!, _ioCancellationTokenSource.Token))
            {
                Name = $"FtdiD2xx Write {PortName}",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _writerThread.Start();

            IsOpen = true;
            PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, true));
        }
        catch
        {
            // DisableCore needs IsOpen to be true, and IsOpen is set only at the end of the try,
            // so after a failure partway through the handle is closed here directly; threads that
            // already started are not stopped.
            if (!IsOpen)
            {
                CloseDevice();
            }

            try { await DisableCore().ConfigureAwait(continueOnCapturedContext: false); } catch { }
            throw;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <inheritdoc/>
    public async Task Disable()
    {
        await _connectionLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            await DisableCore().ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <inheritdoc/>
    public async ValueTask Write(ReadOnlyMemory<byte> data)
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException("The port was not open");
        }

        // Disposing the request after the await hands it back to the pool. It must not run before
        // the writer has finished with the data, which the await on the task guarantees.
        using var request = QueueWrite(data);

        await request.CreateTask(Timeout.InfiniteTimeSpan, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async ValueTask Write(byte[] data, int offset, int length)
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException("The port was not open");
        }

        var span = data.AsMemory().Slice(offset, length);
        using var request = QueueWrite(span);

        await request.CreateTask(Timeout.InfiniteTimeSpan, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async ValueTask Write(string text)
    {
        // get buffer from the pool
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(text);
        var buffer = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            // data is in UTF8
            System.Text.Encoding.UTF8.GetBytes(text, buffer);

            // The memory is limited to byteCount because a rented array can be longer than
            // requested; the buffer goes back to the pool only after the writer has finished with
            // it.
            using var request = QueueWrite(buffer.AsMemory(0, byteCount));

            await request.CreateTask(Timeout.InfiniteTimeSpan, CancellationToken.None);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Dispose uses the synchronous path, which joins the threads directly rather than awaiting
        // their completions, so it can run where awaiting is not possible.
        if (IsOpen)
        {
            DisableSync();
        }

        _connectionLock.Dispose();
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if (IsOpen)
        {
            await Disable().ConfigureAwait(continueOnCapturedContext: false);
        }

        _connectionLock.Dispose();
    }

    [GeneratedRegex("ftdi:(.*)")]
    private static partial Regex FtdiPortIdentifierRegex();

    [GeneratedRegex(@"(ftdi:)?(.*)")]
    private static partial Regex FtdiPortNameRegex();

    [GeneratedRegex(@"(ftdi:)?COM(\d+)")]
    private static partial Regex ComPortNameRegex();

    private FtdiSafeHandle OpenDevice()
    {
        var device = TryFindDeviceInfo(PortName!) ?? throw new InvalidOperationException("A device could not be determined from the port name");

        // The device is opened by location, which is read at enumeration time, so a device
        // unplugged or moved since then makes the open fail.
        CheckError(FT_OpenEx((uint)device.Location, FT_OPEN_FLAGS.FT_OPEN_BY_LOCATION, out var device_handle), nameof(FT_Open), Logger);

        return new FtdiSafeHandle(device_handle, ownsHandle: true);
    }

    private static FtdiDeviceInfo? TryFindDeviceInfo(string portName)
    {
        int? comPort = null;

        // see if this is a port name or an ID
        string identifier = string.Empty;

        var m = ComPortNameRegex().Match(portName);
        // A name of the form COMn, with or without the prefix, is resolved by COM number; any
        // other name is taken as a location, ID or serial number.
        if (m.Success && int.TryParse(m.Groups[2].Value, out var comNumber))
        {
            comPort = comNumber;
        }
        else
        {
            // This pattern matches any string, the empty one included, so in practice an unusable
            // name is rejected by the empty check below.
            m = FtdiPortNameRegex().Match(portName);
            if (!m.Success)
            {
                // if the name provided is nothing, we cannot proceed
                throw new InvalidOperationException("A device could not be determined from the port name");
            }

            identifier = m.Groups[2].Value;

            if (string.IsNullOrWhiteSpace(identifier))
            {
                // if the name provided is nothing, we cannot proceed
                throw new InvalidOperationException("A device could not be determined from the port name");
            }
        }

        var devices = EnumerateDevices();

        FtdiDeviceInfo? foundDevice;
        if (comPort.HasValue)
        {
            // find by COM port
            foundDevice = devices.FirstOrDefault(d => d.ComPort == comPort.Value);
        }
        else if (int.TryParse(identifier, out var id))
        {
            // manufacture the location
            foundDevice = devices.FirstOrDefault(d => d.Id == id || d.Location == id);
        }
        else
        {
            // we need to check for a serial number match
            foundDevice = devices.FirstOrDefault(d => d.SerialNumber.Equals(identifier, StringComparison.OrdinalIgnoreCase));
        }

        return foundDevice;
    }

    private void ConfigureDevice(FtdiSafeHandle deviceHandle)
    {
        // --- Standard Serial Configuration ---
        CheckError(FT_SetBaudRate(deviceHandle, (uint)BaudRate), nameof(FT_SetBaudRate), Logger);
        CheckError(FT_SetDataCharacteristics(deviceHandle, FtdiWordLength.FT_BITS_8, FtdiStopBits.FT_STOP_BITS_1, FtdiParity.FT_PARITY_NONE), nameof(FT_SetDataCharacteristics), Logger);
        CheckError(FT_SetFlowControl(deviceHandle, FtdiFlowControl.FT_FLOW_NONE, 0, 0), nameof(FT_SetFlowControl), Logger);

        // --- Optimized Latency/Timeout Tuning ---
        CheckError(FT_SetTimeouts(deviceHandle, ReadTimeoutMilliseconds, WriteTimeoutMilliseconds), nameof(FT_SetTimeouts), Logger);

        // --- Optimized USB Tuning ---
        // The in transfer size is set to the maximum 16KB.
        CheckError(FT_SetUSBParameters(deviceHandle, ReadBufferSize, 0), nameof(FT_SetUSBParameters), Logger);

        // Purging discards any bytes left over from before the open, so the first read sees only
        // data received after the line was configured.
        CheckError(FT_Purge(deviceHandle, FtdiPurge.FT_PURGE_RX | FtdiPurge.FT_PURGE_TX), nameof(FT_Purge), Logger);
    }

    private static void CheckError(FtdiStatus status, string method, ILogger? logger = null)
    {
        if (status is not FtdiStatus.FT_OK)
        {
            if (logger != null)
            {
                Log.FtdiError(logger, method, status);
            }

            throw new InvalidOperationException($"FTDI operation failed: {method} returned {status}");
        }
    }

    private void CancelIo()
    {
        // Adding is closed before the token is cancelled, so a Write racing with shutdown fails at
        // queueing rather than leaving a request nobody will consume.
        _writeRequests?.CompleteAdding();
        _ioCancellationTokenSource?.Cancel();
    }

    private async Task DisableCore()
    {
        if (!IsOpen)
        {
            return;
        }

        try
        {
            CancelIo();

            // wait for the threads to exit, with timeout to prevent hanging
            if (_readerCompletion != null)
            {
                try
                {
                    await _readerCompletion.Task.WithTimeout(TimeSpan.FromSeconds(4)).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    Log.ReaderStopError(Logger, ex);
                }
                finally
                {
                    _readerCompletion = null;
                }
            }

            if (_writerCompletion != null)
            {
                try
                {
                    await _writerCompletion.Task.WithTimeout(TimeSpan.FromSeconds(4)).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    Log.WriterStopError(Logger, ex);
                }
                finally
                {
                    _writerCompletion = null;
                }
            }

            // close the handle
            try
            {
                CloseDevice();
            }
            catch (Exception ex)
            {
                Log.CloseDeviceError(Logger, ex);
            }

            IsOpen = false;
            // The change event is raised after the handle is closed, so handlers never see a
            // closed port whose handle is still open.
            PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, isUnexpected: false));

            // cancel and dispose each, if not already
            if (_writeRequests != null)
            {
                // Requests still queued when the writer stopped are disposed here; Dispose cancels
                // each one, so any caller still awaiting is released instead of hanging.
                foreach (var r in _writeRequests)
                {
                    r.Dispose();
                }
            }
        }
        finally
        {
            // Metrics record the close even if cleanup threw, because this runs in finally.
            _metrics?.RecordPortClosed();
        }
    }

    private void DisableSync()
    {
        _connectionLock.Wait();
        try
        {
            if (!IsOpen)
            {
                return;
            }

            CancelIo();

            // wait for the threads to exit, with timeout to prevent hanging
            if (_readerThread != null)
            {
                try
                {
                    _readerThread.Join(TimeSpan.FromSeconds(4));
                }
                catch (Exception ex)
                {
                    Log.ReaderStopError(Logger, ex);
                }
            }

            if (_writerThread != null)
            {
                try
                {
                    _writerThread.Join(TimeSpan.FromSeconds(4));
                }
                catch (Exception ex)
                {
                    Log.WriterStopError(Logger, ex);
                }
            }

            // close the handle
            try
            {
                CloseDevice();
            }
            catch (Exception ex)
            {
                Log.CloseDeviceError(Logger, ex);
            }

            IsOpen = false;
            PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, isUnexpected: false));

            // cancel and dispose each, if not already
            if (_writeRequests != null)
            {
                foreach (var r in _writeRequests)
                {
                    r.Dispose();
                }
            }

            _metrics?.RecordPortClosed();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private void CloseDevice()
    {
        if (_deviceHandle is null)
        {
            return;
        }

        try
        {
            _deviceHandle.Dispose();
        }
        catch (Exception ex)
        {
            Log.CloseDeviceError(Logger, ex);
        }
        finally
        {
            _deviceHandle = null;
        }
    }

    /// <summary>
    /// Tries to get the COM port number from a port name using FTDI device enumeration.
    /// </summary>
    /// <param name="portName">The port name or identifier.</param>
    /// <param name="comPortNumber">The COM port number if found.</param>
    /// <returns>True if the COM port number was found; otherwise false.</returns>
    public static bool TryGetComPortNumber(string portName, out int comPortNumber)
    {
        var device = TryFindDeviceInfo(portName);
        if (device == null)
        {
            comPortNumber = 0;
            return false;
        }

        if (device.ComPort == null)
        {
            comPortNumber = 0;
            return false;
        }

        comPortNumber = device.ComPort.Value;
        return true;
    }

    private WriteRequest QueueWrite(ReadOnlyMemory<byte> data)
    {
        var requests = _writeRequests;
        // The queue is copied to a local so that the null check and TryAdd both act on the same
        // instance even if a concurrent Enable or Disable replaces the field.
        if (requests is null || requests.IsAddingCompleted)
        {
            throw new InvalidOperationException("The write request could not be queued");
        }

        var req = WriteRequest.Get(data);

        if (requests.TryAdd(req))
        {
            _metrics?.WriteQueued();
            return req;
        }
        else
        {
            req.Dispose();
            throw new InvalidOperationException("The write request could not be queued");
        }
    }

    private void ReadContinuously(FtdiSafeHandle deviceHandle, ISerialDataReceiver serialDataReceiver, SerialPortMetrics metrics, CancellationToken token)
    {
        try
        {
            using var eventWaitHandle = new EventWaitHandle(initialState: false, EventResetMode.ManualReset);
            using var cancelRegistration = token.Register(() => { eventWaitHandle.Set(); });
            using var buf = MemoryPool<byte>.Shared.Rent(FtdiBufferSize);
            var readBuffer = buf.Memory.Slice(0, FtdiBufferSize);
            var eventFlags = FT_NOTIFICATION_EVENT.FT_EVENT_RXCHAR | FT_NOTIFICATION_EVENT.FT_EVENT_LINE_STATUS;
            while (!token.IsCancellationRequested)
            {
                var iterationTimestamp = new Timestamp();

                // Note that coming back from this wait, we technically only need to check the modem status if there 
                // is an error. The principle underpinning this is that the driver only sets the error in the event
                // mask when there is a change (e.g. the error occurs). The only way the error state could go away
                // is if we receive some data, and when that happens FT_GetStatus would tells us we have data. But,
                // it is easy enough to just check it anyway and it provides debugging and testing utility.
                CheckError(FT_SetEventNotification(deviceHandle, eventFlags, eventWaitHandle.SafeWaitHandle), nameof(FT_SetEventNotification), Logger);

                // wait on the event being raised... which is upon each character received or errors
                eventWaitHandle.WaitOne();
                // Cancellation sets the same event through the token registration, so a wake may
                // carry no data; this check turns that wake into the OperationCanceledException
                // that ends the loop quietly.
                token.ThrowIfCancellationRequested();

                // The event is manual-reset, so it is cleared after each wake and before the
                // status is read; a wake from data arriving later stays set for the next pass.
                eventWaitHandle.Reset();

                metrics.RecordReadWake();

                // check the status to see what we got
                CheckError(FT_GetStatus(deviceHandle, out var amountInRxQueue, out var _, out FT_NOTIFICATION_EVENT eventStatus), nameof(FT_GetStatus), Logger);
                // Both the RXCHAR flag and a non-zero count are required, so a wake caused only by
                // a line-status change skips the read and goes straight to the error check.
                if (eventStatus.HasFlag(FT_NOTIFICATION_EVENT.FT_EVENT_RXCHAR) && amountInRxQueue > 0)
                {
                    metrics.RecordReadWaitDuration(iterationTimestamp.Elapsed.TotalMilliseconds);

                    if (amountInRxQueue > FtdiBufferSize80)
                    {
                        metrics.RecordBuffer80();
                    }

                    // read out all waiting data, in batches
                    // NOTE: max buffer size set in SetUSBParameters call
                    uint totalBytesRead = 0;
                    var span = readBuffer.Span;

                    var readTimestamp = new Timestamp();
                    do
                    {
                        // Each read asks for at most ReadBufferSize bytes, which matches the
                        // buffer length, so a queue larger than the buffer is drained over several
                        // passes, e.g. 20000 queued bytes are read as 16384 and then 3616.
                        CheckError(FT_Read(deviceHandle, span, Math.Min(amountInRxQueue, ReadBufferSize), out var bytesRead), nameof(FT_Read), Logger);
                        if (bytesRead <= 0)
                        {
                            // A zero-byte read would leave the remaining count unchanged and loop
                            // forever, so the batch ends early and the rest is left for the next
                            // event.
                            break; // incomplete?
                        }

                        // receive the data
                        serialDataReceiver.ReceiveData(span[..(int)bytesRead]);

                        totalBytesRead += bytesRead;

                        // update remaining bytes
                        amountInRxQueue -= bytesRead;

                    } while (amountInRxQueue > 0);

                    metrics.RecordRead((int)totalBytesRead, readTimestamp.Elapsed.TotalMilliseconds);
                }

                // Check FT_EVENT_LINE_STATUS changes (errors).
                // The way this event works, if there are multiple errors or if even if an error
                // or errors repeat (even after clearing), we would only see one event for it.
                // So, we have to check the status at this point to verify whether there are errors or not.
                if (eventStatus.HasFlag(FT_NOTIFICATION_EVENT.FT_EVENT_LINE_STATUS))
                {
                    CheckError(FT_GetModemStatus(deviceHandle, out var dwModemStatus), nameof(FT_GetModemStatus), Logger);
                    // The line status sits in the second byte of the value returned by
                    // FT_GetModemStatus; for example, 0x0000_0230 gives 0x02 here.
                    var lsrStatus = (dwModemStatus >> 8) & 0xFF; // Line Status Register
                    // Only bits 1 to 3 are kept, so the resulting SerialError holds nothing but
                    // overrun, parity and framing bits; any other bit is dropped, and a value with
                    // none of them set counts as no error.
                    var error = (SerialError)(lsrStatus & 0x0E); // Bits 1,2,3: OE, PE, FE

                    if (error != 0)
                    {
                        metrics.RecordReadError(error);

                        if (ErrorReceived != null)
                        {
                            // Fire and forget on thread pool thread to avoid deadlock with synchronous event handlers
                            // This handler runs on the thread pool so that a slow handler, or one
                            // that calls Disable and waits for the reader, cannot stall or
                            // deadlock this thread.
                            Task.Run(() => ErrorReceived?.Invoke(this, new SerialPortErrorReceivedEventArgs(error)), CancellationToken.None).SafeFireAndForget();
                        }
                    }
                }

                metrics.RecordReadLoopDuration(iterationTimestamp.Elapsed.TotalMilliseconds);
            }
        }
        catch (OperationCanceledException)
        {
            // basically a non-issue
        }
        catch (Exception ex)
        {
            Log.ReaderLoopError(Logger, ex);
            // Unlike line errors, a fatal loop error is raised synchronously on the reader thread,
            // and after it the reader stops, so no more data arrives until the port is reopened.
            ErrorReceived?.Invoke(this, new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));
        }
        finally
        {
            // Disable awaits this completion, so it has to be signalled on every exit path or
            // Disable waits out its full timeout.
            _readerCompletion?.TrySetResult(result: true);
        }
    }

    private void WriteContinuously(FtdiSafeHandle deviceHandle, BlockingCollection<WriteRequest> writeRequests, SerialPortMetrics metrics, CancellationToken token)
    {
        try
        {
            // Consuming ends either when CompleteAdding has been called and the queue is empty, or
            // by an OperationCanceledException once the token is cancelled.
            foreach (var request in writeRequests.GetConsumingEnumerable(token))
            {
                // Cancellation is checked again before each request so that a request taken after
                // shutdown began is cancelled rather than written to a handle that is about to be
                // closed.
                if (token.IsCancellationRequested)
                {
                    request.TrySetCanceled(token);
                    continue;
                }

                try
                {
                    var totalWriteTimeMs = request.QueuedTimestamp.Elapsed.TotalMilliseconds;
                    var data = request.GetData();
                    var bytesToWrite = (uint)(data.Length);

                    // write it all as we *must* be in a separate thread from the UI
                    var writeTimestamp = new Timestamp();
                    CheckError(FT_Write(deviceHandle, data, bytesToWrite, out var bytesWritten), nameof(FT_Write), Logger);
                    // A short write, such as when the write timeout expires, is reported as a
                    // failure of that request alone; the loop keeps serving later requests.
                    if (bytesWritten == bytesToWrite)
                    {
                        metrics.RecordWrite((int)bytesWritten, writeTimestamp.Elapsed.TotalMilliseconds);
                        metrics.WriteCompleted(totalWriteTimeMs);
                        request.TrySetResult();
                    }
                    else
                    {
                        metrics.RecordWriteError("incomplete");
                        request.TrySetException(new InvalidOperationException($"Incomplete write: {bytesWritten}/{bytesToWrite} bytes written"));
                    }
                }
                catch (OperationCanceledException)
                {
                    request.TrySetCanceled(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    metrics.RecordWriteError("exception");
                    request.TrySetException(ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // this will happen during cancel
        }
        catch (Exception ex)
        {
            Log.WriterLoopError(Logger, ex);
        }
        finally
        {
            _writerCompletion?.TrySetResult(result: true);
        }
    }

    /// <summary>
    /// Gets whether FTD2XX is available.
    /// </summary>
    public static bool IsFtdiD2xxAvailable => FtdiLibraryVersion.Value != 0xFFFFFFFF;

    /// <summary>
    /// Scan and enumerate all connected FTDI FT232 devices.
    /// </summary>
    /// <returns>A read-only list of devices</returns>
    public static IReadOnlyList<FtdiDeviceInfo> EnumerateDevices()
    {
        if (!IsFtdiD2xxAvailable)
        {
            return [];
        }

        // A failed enumeration call throws here, yet when the library is unavailable the method
        // returns an empty list without calling into it.
        CheckError(FT_CreateDeviceInfoList(out var num_devs), nameof(FT_CreateDeviceInfoList));
        if (num_devs <= 0)
        {
            return [];
        }

        unsafe
        {
            var list = new List<FtdiDeviceInfo>();
            // These buffers are reused for every device; the native call fills them, and each
            // value is copied into a managed string before the next pass.
            byte* serial = stackalloc byte[16];
            byte* description = stackalloc byte[64];

            for (int i = 0; i < (int)num_devs; i++)
            {
                CheckError(FT_GetDeviceInfoDetail((uint)i, out _, out var type, out var id, out var locid, serial, description, out _), nameof(FT_GetDeviceInfoDetail));

                var info = new FtdiDeviceInfo(
                    (int)id,
                    (int)locid,
                    (int)type,
                    Utf8StringMarshaller.ConvertToManaged(serial) ?? string.Empty,
                    Utf8StringMarshaller.ConvertToManaged(description) ?? string.Empty);

                // Use this to get my ComN
                info.GetComPortNumber();

                list.Add(info);
            }

            return list;
        }
    }

    /// <summary>
    /// Gets whether the port name is an FTDI port identifier.
    /// </summary>
    /// <param name="portName">Port name.</param>
    /// <returns>True if FTDI; otherwise false.</returns>
    public static bool IsFtdiPortIdentifier(string portName) => FtdiPortIdentifierRegex().IsMatch(portName);

    sealed class WriteRequest : ValueTaskCompletionSource, IDisposable
    {
        static readonly ObjectPoolProvider PoolProvider = new DefaultObjectPoolProvider();

        static readonly ObjectPool<WriteRequest> Pool = PoolProvider.Create<WriteRequest>();

        ReadOnlyMemory<byte>
            _data;
        int _returned;

        public WriteRequest() : base(true)
        {
        }

        public Timestamp QueuedTimestamp { get; private set; }

        public void Dispose()
        {
            // double dispose guard
            // we can still return a value after the task was canceled, so we make sure
            // to only allow the first thread to return it, or if the pool manages its size,
            // we'll end up bloating the pool as the object is stored twice!
            if (Interlocked.CompareExchange(ref _returned, 1, 0) != 0)
            {
                return;
            }

            _data = null;
            // Cancelling at dispose time completes any awaiter that is still pending; a request
            // that has already finished keeps its result.
            TrySetCanceled(CancellationToken.None);
            Pool.Return(this);
        }

        public ReadOnlySpan<byte> GetData() => _data.Span;

        public static WriteRequest Get(ReadOnlyMemory<byte> data)
        {
            var r = Pool.Get();
            // Clearing the returned flag re-arms the double-dispose guard for the object's next
            // use.
            r._returned = 0;
            r.Reset();

            r.AttachData(data);

            return r;
        }

        void AttachData(ReadOnlyMemory<byte> data)
        {
            _data = data;
            QueuedTimestamp = new Timestamp();
        }
    }

    /// <summary>
    /// Represents information about an FTDI-based serial port device
    /// </summary>
    /// <param name="id">Id</param>
    /// <param name="location">Absolute location on the bus</param>
    /// <param name="type">Type</param>
    /// <param name="serialNumber">Serial number</param>
    /// <param name="description">Description</param>
    public class FtdiDeviceInfo(int id, int location, int type, string serialNumber, string description)
    {
        /// <summary>
        /// Unique ID of the device.
        /// </summary>
        public int Id { get; } = id;

        /// <summary>
        /// Absolute location of the device on the bus.
        /// </summary>
        public int Location { get; } = location;

        /// <summary>
        /// Serial number of the device.
        /// </summary>
        public string SerialNumber { get; } = serialNumber;

        /// <summary>
        /// Description of the device (FT232R, FT_PROG).
        /// </summary>
        public string Description { get; } = description;

        /// <summary>
        /// The type of this device.
        /// </summary>
        public int Type { get; } = type;

        /// <summary>
        /// Gets the COM port number assigned to this device by the FTDI driver.
        /// </summary>
        public int? ComPort { get; set; } = null;

        /// <summary>
        /// Gets the FTDI driver-specified COM port number for this device.
        /// </summary>
        internal void GetComPortNumber()
        {
            try
            {
                CheckError(FT_OpenEx((uint)Location, FT_OPEN_FLAGS.FT_OPEN_BY_LOCATION, out var device_nint), "FT_Open");
                using var device_safe = new FtdiSafeHandle(device_nint, ownsHandle: true);

                CheckError(FT_GetComPortNumber(device_safe, out var comPortNumber), "FT_Open");
                ComPort = (int)comPortNumber;
            }
            catch
            {
                // Device might not have a registered COM port number in the driver
                ComPort = null;
            }
        }

        /// <inheritdoc/>
        public override string ToString() => $"serial:{SerialNumber},loc:{Location},com:{(ComPort.HasValue ? $"COM{ComPort}" : "n/a")}";

        /// <summary>
        /// Gets the invariant port name identifier.
        /// </summary>
        /// <returns>A string.</returns>
        public string GetPortIdentifier()
        {
            if (ComPort != null)
            {
                // A device with a COM number gets a name of the form ftdi:COMn, which
                // TryFindDeviceInfo resolves by COM number; otherwise the location is used, which
                // resolves through the numeric ID or location branch.
                return $"{FtdiPortIdentifierPrefix}COM{ComPort}";
            }

            return $"{FtdiPortIdentifierPrefix}{Location}";
        }
    }

    internal static unsafe partial class FtdiNative
    {
        #region Wrapped Constants

        [Flags]
        public enum FT_NOTIFICATION_EVENT : uint
        {
            FT_EVENT_RXCHAR = unchecked((uint)1),
            FT_EVENT_MODEM_STATUS = unchecked((uint)2),
            FT_EVENT_LINE_STATUS = unchecked((uint)4),
        }

        public enum FT_OPEN_FLAGS : uint
        {
            FT_OPEN_BY_SERIAL_NUMBER = unchecked((uint)1),
            FT_OPEN_BY_DESCRIPTION = unchecked((uint)2),
            FT_OPEN_BY_LOCATION = unchecked((uint)4),
        }

        [Flags]
        public enum FtdiPurge : uint { FT_PURGE_RX = 1, FT_PURGE_TX = 2 }

        public enum FtdiStatus : int
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR,
            FT_DEVICE_LIST_NOT_READY
        }

        public enum FtdiWordLength : byte
        {
            FT_BITS_8 = 8,
            FT_BITS_7 = 7
        }

        public enum FtdiStopBits : byte
        {
            FT_STOP_BITS_1 = 0,
            FT_STOP_BITS_2 = 2
        }

        public enum FtdiParity : byte
        {
            FT_PARITY_NONE = 0,
            FT_PARITY_ODD = 1,
            FT_PARITY_EVEN = 2,
            FT_PARITY_MARK = 3,
            FT_PARITY_SPACE = 4,
        }

        public enum FtdiFlowControl : ushort
        {
            FT_FLOW_NONE = 0,
            FT_FLOW_RTS_CTS = 0x0100,
            FT_FLOW_DTR_DSR = 0x0200,
            FT_FLOW_XON_XOFF = 0x0400,
        }

        #endregion

        private const string FtdiDllName = "ftd2xx.dll";

        #region Core Functions

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_Close(nint handle);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_Open(uint deviceNumber, out nint handle);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_Read(FtdiSafeHandle handle, Span<byte> buffer, uint bytesToRead, out uint bytesRead);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_Write(FtdiSafeHandle handle, ReadOnlySpan<byte> buffer, uint bytesToWrite, out uint bytesWritten);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_GetQueueStatus(FtdiSafeHandle handle, out uint amountInRxQueue);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_SetBaudRate(FtdiSafeHandle handle, uint baudRate);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_SetDataCharacteristics(FtdiSafeHandle handle, FtdiWordLength wordLength, FtdiStopBits stopBits, FtdiParity parity);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_SetFlowControl(FtdiSafeHandle handle, FtdiFlowControl flowControl, byte xOn, byte xOff);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_SetTimeouts(FtdiSafeHandle handle, uint readTimeout, uint writeTimeout);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_Purge(FtdiSafeHandle handle, FtdiPurge purgeMask);

        // SetUSBParameters (Critical for tuning speed vs latency)
        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_SetUSBParameters(FtdiSafeHandle handle, uint dwInTransferSize, uint dwOutTransferSize);

        // Get Modem/Line Status (Useful for checking overruns)
        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_GetModemStatus(FtdiSafeHandle handle, out uint modemStatus);

        // Get detailed status (Rx Queue + Line Status in one call)
        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_GetStatus(FtdiSafeHandle handle, out uint amountInRxQueue, out uint amountInTxQueue, out FT_NOTIFICATION_EVENT eventStatus);

        // Event Notification (Polling without busy loops)
        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_SetEventNotification(FtdiSafeHandle handle, FT_NOTIFICATION_EVENT eventMask, SafeWaitHandle eventHandle);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_CreateDeviceInfoList(out uint numDevs);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_GetDeviceInfoDetail(uint index, out uint flags, out uint type, out uint id, out uint locId, byte* serial, byte* description, out nint handle);

        [LibraryImport(FtdiDllName, StringMarshalling = StringMarshalling.Utf8)]
        public static partial FtdiStatus FT_OpenEx(uint arg1, FT_OPEN_FLAGS flags, out nint handle);

        [LibraryImport(FtdiDllName, StringMarshalling = StringMarshalling.Utf8)]
        public static partial FtdiStatus FT_GetComPortNumber(FtdiSafeHandle handle, out uint comPortNumber);

        [LibraryImport(FtdiDllName)]
        public static partial FtdiStatus FT_GetLibraryVersion(out uint dllVersion);
        #endregion

        public sealed class FtdiSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public FtdiSafeHandle(nint handle, bool ownsHandle) : base(ownsHandle) => SetHandle(handle);

            /// <summary>
            /// ReleaseHandle reports success only when FT_Close returns FT_OK.
            /// </summary>
            protected override bool ReleaseHandle() => FT_Close(handle) == FtdiStatus.FT_OK;
        }
    }
}

public partial class FtdiD2xxPort
{
    private static partial class Log
    {
        [LoggerMessage(
            EventId = 1028179802,
            Level = LogLevel.Error,
            Message = "FTDI error occurred while executing {Method} with status {Status}"
        )]
        public static partial void FtdiError(ILogger logger, string method, FtdiNative.FtdiStatus status);

        [LoggerMessage(
            EventId = 324102106,
            Level = LogLevel.Error,
            Message = "An error occurred during read"
        )]
        public static partial void ReaderLoopError(ILogger logger, Exception ex);

        [LoggerMessage(
            EventId = 966040222,
            Level = LogLevel.Error,
            Message = "An error occurred during write loop"
        )]
        public static partial void WriterLoopError(ILogger logger, Exception ex);

        [LoggerMessage(
            EventId = 345039155,
            Level = LogLevel.Error,
            Message = "An error occurred while closing the FTDI device"
        )]
        public static partial void CloseDeviceError(ILogger logger, Exception ex);

        [LoggerMessage(
            EventId = 212773352,
            Level = LogLevel.Warning,
            Message = "An error occurred while waiting for the device to stop reading data"
        )]
        public static partial void ReaderStopError(ILogger logger, Exception ex);

        [LoggerMessage(
            EventId = 379100812,
            Level = LogLevel.Warning,
            Message = "An error occurred while waiting for the device to stop writing data"
        )]
        public static partial void WriterStopError(ILogger logger, Exception ex);
    }
}
