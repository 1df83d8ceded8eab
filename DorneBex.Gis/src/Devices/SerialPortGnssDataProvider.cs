/*
 * Turns a serial port into a GNSS data source: the port pushes bytes into ReceiveData, which
 * copies them into pooled memory and raises DataReceived. The port's error, pin-change and
 * port-change events are forwarded as Error, PulseReceived and SerialPortChanged, with
 * carrier-detect edges checked for pulse spacing. Enable and Disable run the port calls on the
 * thread pool and then raise IsEnabledChanged. Disposal disables the port, disposes it and unhooks
 * handlers.
 */
using System.Buffers;
using System.IO;
using System.Linq;

using DorneBex.Core.IO.Ports;

using DorneBex.Core.Windows.IO;
using DorneBex.Gis.Positioning;

using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices;

public class SerialPortGnssDataProvider : ISerialDataReceiver, ISerialGnssDataProvider
{
    #region Constructors/Destructor

    public SerialPortGnssDataProvider(ISerialPort port, bool isBluetooth)
    {
        SerialPort = port;
        IsBluetooth = isBluetooth;
        SerialPort.ErrorReceived += WhenErrorIsReceived;
        SerialPort.PinChanged += WhenPinChanges;
        SerialPort.PortChanged += WhenPortChanges;
        // Copies the static flag once; later changes to the static flag still count because
        // WhenPinChanges checks both flags.
        PulseEnabled = IsPulseEnabled;
    }

    public SerialPortGnssDataProvider(ISerialPortProvider portProvider, bool isBluetooth) :
        this(portProvider.GetPort(), isBluetooth)
    {
    }

    #endregion

    public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;

    /// <summary>
    /// Event to notify when the pin change event triggers because of Carrier Detect
    /// </summary>
    public event EventHandler? PulseReceived;

    public event EventHandler<GnssDeviceErrorEventArgs>? Error;

    public event EventHandler? IsEnabledChanged;

    public event EventHandler<SerialPortChangedEventArgs>? SerialPortChanged;

    public async Task Enable(CancellationToken? cancellationToken = default)
    {
        // Passing this registers the provider as the port's ISerialDataReceiver, so incoming bytes
        // reach ReceiveData.
        await Task.Run(() => SerialPort.Enable(this));
        RaiseIsEnabledChanged(IsEnabled);
    }

    public async Task Disable()
    {
        await Task.Run(() => SerialPort.Disable());
        RaiseIsEnabledChanged(IsEnabled);
    }

    public static SerialPortGnssDataProvider Create(SerialPortInfo portInfo, ILoggerFactory loggerFactory)
    {
        var port = CreateSerialPort(portInfo, loggerFactory);

        // A port whose Bluetooth flag is unknown is treated as not Bluetooth.
        return new SerialPortGnssDataProvider(port, portInfo.IsBluetoothSerial ?? false);
    }

    /// <summary>
    /// Without a detected baud rate the port opens at the largest entry in BaudRates, 115200.
    /// </summary>
    private static ISerialPort CreateSerialPort(SerialPortInfo portInfo, ILoggerFactory loggerFactory) =>
        new NativeSerialPort(portInfo.PortName,
                             portInfo.DetectedBaudRate ?? BaudRates.Max(),
                             loggerFactory.CreateLogger<NativeSerialPort>());

    /// <summary>
    /// The span is only valid during this call, so its bytes are copied into a rented buffer; the
    /// buffer may be longer than the data, which is why data.Length travels with it. The args are
    /// disposed as soon as the handlers return, so handlers must copy anything they need
    /// afterwards.
    /// </summary>
    void ISerialDataReceiver.ReceiveData(Span<byte> data)
    {
        var copy = MemoryPool<byte>.Shared.Rent(data.Length);
        data.CopyTo(copy.Memory.Span);
        using var args = GnssDataReceivedEventArgs.Create(copy, data.Length);
        RaiseDataReceived(args);
    }

    public override string ToString() => $"PortName: {PortName}, BaudRate: {BaudRate}";

    public static bool IsPulseEnabled { get; set; }

    /// <summary>
    /// Listed in no numeric order; only Max is taken from it here, so the order does not affect the
    /// fallback rate.
    /// </summary>
    public static readonly IReadOnlyList<int> BaudRates = new List<int>
    {
        19200, 115200, 9600, 28800, 38400, 57600, 4800
    };

    #region Protected Methods

    #region IDisposable Members

    public async ValueTask DisposeAsync()
    {
        await DisposeAsync(true);
        // Dispose(false) returns at once, so the async path does all the cleanup and this only
        // keeps the usual dispose pattern.
        Dispose(false);
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Nothing is released on the false path; all cleanup depends on managed objects.
        if (!disposing)
        {
            return;
        }

        try
        {
            // An ObjectDisposedException means the port is already torn down, so it is swallowed
            // to let the rest of the cleanup run.
            DisableSync();
        }
        catch (ObjectDisposedException)
        {
        }

        if (SerialPort is not null)
        {
            SerialPort.Dispose();
            SerialPort.PinChanged -= WhenPinChanges;
            SerialPort.ErrorReceived -= WhenErrorIsReceived;
        }

        // Raised last so listeners see the state the port reports after disposal.
        RaiseIsEnabledChanged(IsEnabled);
    }

    protected async ValueTask DisposeAsync(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        try
        {
            await Disable().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }

        if (SerialPort is not null)
        {
            await SerialPort.DisposeAsync().ConfigureAwait(false);
            SerialPort.PinChanged -= WhenPinChanges;
            SerialPort.ErrorReceived -= WhenErrorIsReceived;
        }

        RaiseIsEnabledChanged(IsEnabled);
    }

    #endregion

    protected virtual void RaiseIsEnabledChanged(bool e) => IsEnabledChanged?.Invoke(this, EventArgs.Empty);

    protected virtual void RaisePulseReceived() => PulseReceived?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Private Methods

    /// <summary>
    /// Blocks the calling thread until the port finishes disabling, because Dispose cannot await.
    /// </summary>
    private void DisableSync() => SerialPort.Disable().GetAwaiter().GetResult();

    void RaiseDataReceived(GnssDataReceivedEventArgs args) => DataReceived?.Invoke(this, args);

    void RaiseError(GnssDeviceErrorEventArgs args) => Error?.Invoke(this, args);

    private void RaiseSerialPortChangedEvent(SerialPortChangedEventArgs args) =>
        SerialPortChanged?.Invoke(this, args);

    void WhenErrorIsReceived(object? sender, SerialPortErrorReceivedEventArgs e)
    {
        RaiseError(new GnssDeviceErrorEventArgs(new Exception($"GNSS serial error: {e.EventType} {SerialPort.PortName}"),
                                                false));
    }

    private void WhenPinChanges(object? sender, SerialPortPinChangedEventArgs e)
    {
        // Pulses are ignored unless the instance flag or the static flag is set.
        if (!PulseEnabled && !IsPulseEnabled)
        {
            return;
        }

        if (e.EventType == SerialPinChange.CDChanged)
        {
            // Prefers the carrier-detect state carried by the event and reads the port's live
            // state only when the event has none.
            var cdValue = e.CdHolding ?? SerialPort.CDHolding;
            if (!cdValue)
            {
                // _lastPulse starts at DateTime.MinValue, so the first pulse always passes; with
                // pulses at 0, 1000 and 1500 ms the second is raised and the third, 500 ms later,
                // becomes an Error.
                var diff = DateTime.UtcNow - _lastPulse;
                if (diff.TotalMilliseconds < 900)
                {
                    RaiseError(new GnssDeviceErrorEventArgs(new InvalidDataException("Pulse came too early to be considered a PPS signal"), false));
                    // The early pulse still resets the timer, so a following pulse at 2100 ms is
                    // measured from 1500 ms (600 ms) and is rejected too.
                    _lastPulse=DateTime.UtcNow;
                    return;
                }

                _lastPulse = DateTime.UtcNow;
                RaisePulseReceived();
            }
        }
    }

    void WhenPortChanges(object? sender, SerialPortChangedEventArgs args)
    {
        RaiseSerialPortChangedEvent(args);
        // Re-reports the enabled state, read from IsOpen, after every port change.
        RaiseIsEnabledChanged(IsEnabled);
    }

    #endregion

    #region ISerialGnssDataProvider Members

    public bool IsBluetooth { get; }

    public ISerialPort SerialPort { get; }

    public bool PulseEnabled { get; set; }

    public string PortName
    {
        get => SerialPort.PortName;
        set => SerialPort.PortName = value;
    }

    public int BaudRate
    {
        get => SerialPort.BaudRate;
        set => SerialPort.BaudRate = value;
    }

    /// <summary>
    /// Mirrors the port's open state, so it changes whenever the port opens or closes, not only
    /// through Enable and Disable.
    /// </summary>
    public bool IsEnabled => SerialPort.IsOpen;

    public ValueTask SendCommand(string text) => SerialPort.Write(text);

    public ValueTask SendCommand(byte[] data) => SerialPort.Write(new ReadOnlyMemory<byte>(data));

    #endregion

    #region Fields

    /// <summary>
    /// UTC time of the last carrier-detect pulse, accepted or rejected, used only to measure
    /// spacing between pulses.
    /// </summary>
    DateTime _lastPulse;

    #endregion
}
