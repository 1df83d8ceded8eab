using System.IO.Ports;
using Microsoft.Extensions.Logging;
using Polly;

namespace DorneBex.Core.IO.Ports;

public sealed partial class SerialPortWrapper : SerialPort, ISerialPort
{
    private readonly ILogger _logger;
    private readonly bool _useTraditionalEvents;
    private readonly byte[] _buffer = new byte[4096]; // Working buffer for async reads
    private readonly SemaphoreSlim _portSemaphore = new(1, 1);
    private ISerialDataReceiver? _dataReceiver;
    private bool _disposed;
    private CancellationTokenSource? _portReadCancellationSource;

    // Track consecutive errors for backoff
    private int _readErrorCount;
    private Task? _readTask;

    /// <summary>
    /// This constructor never subscribes to DataReceived, so data arrives only through the read
    /// loop started by Enable.
    /// </summary>
    public SerialPortWrapper(ILogger<SerialPortWrapper> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Subscribe to the underlying SerialPort events
        base.ErrorReceived += WhenErrorReceived;
        base.PinChanged += WhenPinChanges;
    }

    public SerialPortWrapper(bool useTraditionalEvents, ILogger<SerialPortWrapper> logger) : this(logger)
    {
        _useTraditionalEvents = useTraditionalEvents;
        // Only listen for DataReceived when traditional events are requested
        if (_useTraditionalEvents)
        {
            DataReceived += WhenDataReceived;
        }
    }

    public string[] SerialPortNames => GetPortNames();

    int ISerialPort.BaudRate
    {
        get => base.BaudRate;
        set => base.BaudRate = value;
    }

    bool ISerialPort.BreakState => base.BreakState;

    bool ISerialPort.CDHolding => base.CDHolding;

    bool ISerialPort.IsOpen => base.IsOpen;

    string ISerialPort.PortName
    {
        get => base.PortName;
        set => base.PortName = value;
    }

    public event EventHandler<SerialPortErrorReceivedEventArgs>? ErrorReceived;
    public event EventHandler<SerialPortPinChangedEventArgs>? PinChanged;
    public event EventHandler<SerialPortChangedEventArgs>? PortChanged;

    /// <summary>
    /// Sets _disposed and cancels the read loop. It then waits up to one second for the loop to
    /// finish; if the loop runs longer, WaitAsync throws a TimeoutException.
    /// </summary>
    public Task Disable()
    {
        return Task.Run(async () =>
        {
            _disposed = true;
            _dataReceiver = null;
            if (_portReadCancellationSource == null || _readTask == null)
            {
                return;
            }

            await _portReadCancellationSource.CancelAsync().ConfigureAwait(false);
            await _readTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            _portReadCancellationSource.Dispose();
            _readTask.Dispose();
            _readTask = null;
        });
    }

    public Task Enable(ISerialDataReceiver dataReceiver)
    {
        return Task.Run(() =>
        {
            // The token is taken from the field inside the lambda. A second Enable before Disable
            // replaces the source and the task, and the earlier loop keeps running.
            _dataReceiver = dataReceiver;
            if (!_useTraditionalEvents)
            {
                _portReadCancellationSource = new CancellationTokenSource();
                _readTask = Task.Run(() => ReadFromPort(dataReceiver, _portReadCancellationSource.Token));
            }
            _disposed = false;
        });
    }

    public async ValueTask Write(ReadOnlyMemory<byte> data)
    {
        await BaseStream.WriteAsync(data);
    }

    public async ValueTask Write(byte[] data, int offset, int count)
    {
        await BaseStream.WriteAsync(data, offset, count);
    }

    public async ValueTask DisposeAsync()
    {
        await Disable().ConfigureAwait(false);
        base.Dispose(true);
    }

    ValueTask ISerialPort.Write(string text) => WriteAsync(text);

    private static SerialError ConvertErrorType(global::System.IO.Ports.SerialError e)
    {
        return e switch
        {
            global::System.IO.Ports.SerialError.RXOver => SerialError.RXOver,
            global::System.IO.Ports.SerialError.Overrun => SerialError.Overrun,
            global::System.IO.Ports.SerialError.RXParity => SerialError.RXParity,
            global::System.IO.Ports.SerialError.Frame => SerialError.Frame,
            global::System.IO.Ports.SerialError.TXFull => SerialError.TXFull,
            _ => throw new ArgumentOutOfRangeException(nameof(e), e, null)
        };
    }

    private static SerialPinChange ConvertPinType(global::System.IO.Ports.SerialPinChange e)
    {
        return e switch
        {
            global::System.IO.Ports.SerialPinChange.CtsChanged => SerialPinChange.CtsChanged,
            global::System.IO.Ports.SerialPinChange.DsrChanged => SerialPinChange.DsrChanged,
            global::System.IO.Ports.SerialPinChange.CDChanged => SerialPinChange.CDChanged,
            global::System.IO.Ports.SerialPinChange.Ring => SerialPinChange.Ring,
            global::System.IO.Ports.SerialPinChange.Break => SerialPinChange.Break,
            _ => throw new ArgumentOutOfRangeException(nameof(e), e, null)
        };
    }

    /// <summary>
    /// Handles read errors with retry counting and delayed backoff.
    /// Increments the error count and determines whether to continue retrying or terminate based on the error type
    /// and the number of consecutive errors. Errors are categorized into several tiers with increasing severity:
    /// tiers 1 and 2 retry without delay, Tier 3 retries with a delay, and errors exceeding the threshold terminate retrying.
    /// </summary>
    /// <param name="dataReceiver">The receiver handling data events.</param>
    /// <param name="exception">The exception thrown during the read operation. Must not be null.</param>
    /// <returns>True if retries should be terminated; false if retries should continue.</returns>
    private async Task<bool> HandleReadError(ISerialDataReceiver dataReceiver, Exception exception)
    {
        // The exception is matched by its exact message text and HResult, so a localized message
        // will not match.
        static bool IsDeviceSuddenlyNotThereError(Exception ex)
        {
            return ex is { Message: "The I/O operation has been aborted because of either a thread exit or an application request.", HResult: -2147023673 };
        }

        const int retryThreshold = 50;
        // The count is reset to zero after every successful read, so only consecutive failures
        // move it toward the threshold.
        int errorCount = ++_readErrorCount;

        // Tier 1 retry (no backoff delay)
        if (IsDeviceSuddenlyNotThereError(exception))
        {
            return errorCount > retryThreshold;
        }

        // Tier 2 retry (no backoff delay)
        // Handles scenario: already closed/disposed port
        if (exception is { Message: "Timeout Expired" or "The operation was canceled." or "Object Disposed" })
        {
            return errorCount > retryThreshold;
        }

        // Tier 3 retry for I/O errors
        if (exception is IOException or InvalidOperationException)
        {
            // Retry after a short delay, up to the Tier 3 limit
            if (errorCount <= 50)
            {
                await Task.Delay(100);
                return false;
            }
        }
        else
        {
            // Check for timeout exceptions from OS or port
            if (exception is TimeoutException)
            {
                return false; // Timeout, retry
            }
        }

        // Termination - exceeds threshold
        if (errorCount > retryThreshold)
        {
            return true;
        }

        // Other errors retry
        return false;
    }

    private void RaiseErrorReceived(SerialPortErrorReceivedEventArgs e)
    {
        ErrorReceived?.Invoke(this, e);
    }

    private void RaisePinChanged(SerialPortPinChangedEventArgs e)
    {
        PinChanged?.Invoke(this, e);
    }

    private void RaisePortChanged(SerialPortChangedEventArgs e)
    {
        PortChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Runs until cancellation or until HandleReadError asks it to stop. Bytes go to the receiver
    /// as a span over the shared buffer, so the receiver must copy any data it keeps after the call
    /// returns.
    /// </summary>
    private async Task ReadFromPort(ISerialDataReceiver dataReceiver, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                int bytesRead = await BaseStream
                    .ReadAsync(_buffer, 0, Math.Min(BytesToRead, _buffer.Length), cancellationToken)
                    .ConfigureAwait(false);
                if (bytesRead > 0)
                {
                    dataReceiver.ReceiveData(_buffer.AsSpan(0, bytesRead));
                }
                _readErrorCount = 0;
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown; the loop condition ends the read
            }
            catch (Exception ex)
            {
                bool terminateRetries = await HandleReadError(dataReceiver, ex);
                if (terminateRetries) // Reached retry limit
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// After a failed Read, bytesRead stays 0 and nothing is passed on. _dataReceiver is assigned by Enable
    /// and cleared by Disable.
    /// </summary>
    private void WhenDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        var bytesRead = 0;
        try
        {
            bytesRead = Read(_buffer, 0, Math.Min(BytesToRead, _buffer.Length));
        }
        catch (Exception)
        {
            RaiseErrorReceived(new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));
        }

        if (_dataReceiver != null && bytesRead > 0)
        {
            _dataReceiver.ReceiveData(new Span<byte>(_buffer, 0, bytesRead));
        }
    }

    private void WhenErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        RaiseErrorReceived(new SerialPortErrorReceivedEventArgs(ConvertErrorType(e.EventType)));
    }

    /// <summary>
    /// SerialPinChange shares its values with the System.IO.Ports enum; the pin states are read
    /// from the port as the event is handled.
    /// </summary>
    private void WhenPinChanges(object sender, SerialPinChangedEventArgs e)
    {
        RaisePinChanged(new SerialPortPinChangedEventArgs((SerialPinChange)e.EventType, CDHolding, CtsHolding, DsrHolding));
    }


    private async ValueTask WriteAsync(string text)
    {
        if (text == null)
            throw new ArgumentNullException(nameof(text));

        if (text.Length == 0)
            return;

        // Text is encoded with the port's Encoding. Writes that take longer than WriteTimeout are
        // cancelled by the token.
        byte[] buf = Encoding.GetBytes(text);

        // Use a short-lived CancellationTokenSource with WriteTimeout
        using var tokenSource = new CancellationTokenSource(WriteTimeout);

        await BaseStream.WriteAsync(buf, 0, buf.Length, tokenSource.Token).ConfigureAwait(false);
    }
}
