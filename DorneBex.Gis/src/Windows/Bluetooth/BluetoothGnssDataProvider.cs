/*
 * Connects to a Bluetooth GNSS receiver through its RFCOMM serial-port service and passes the
 * bytes it receives to subscribers. Create checks permission and device access, pairs if needed
 * and confirms the serial service exists before it builds an instance. Enable then opens a socket
 * under a retry policy, starts a background read loop and waits briefly for the first data.
 * _portLock serializes Enable and Disable, and disposal also waits on it for up to a second;
 * _writeLock serializes SendCommand calls. CloseSocket is the shared teardown used by Disable,
 * disposal, the read loop and the disconnect handler, and it always leaves IsEnabled false.
 */
using System.Buffers;
using System.IO;
using System.Reactive.Disposables;
using Windows.Networking.Sockets;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Storage.Streams;
using Microsoft.Extensions.Logging;
using Polly;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using DorneBex.Core;
using DorneBex.Gis.Devices;

namespace DorneBex.Gis.Windows.Bluetooth;

/// <summary>
///     Represents a connection to a Bluetooth GNSS device.
/// </summary>
public sealed class BluetoothGnssDataProvider : IGnssDataProvider
{
    /// <summary>
    ///     Retries the connection to the Bluetooth GNSS device if an exception occurs.
    /// </summary>
    private static readonly AsyncPolicy ConnectPolicy = Policy.Handle<Exception>(
        e => e is not OperationCanceledException)
        .WaitAndRetryAsync(retryCount: 2, _ => TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Its Id is used to look up the device in Create and again on each Enable attempt.
    /// </summary>
    private readonly DeviceInformation _deviceInformation;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _portLock = new(1, 1);
    /// <summary>
    /// ReadData sets this in its finally block and Enable resets it before each new loop, so the
    /// synchronous Dispose can block until the loop has really ended.
    /// </summary>
    private readonly ManualResetEventSlim _readComplete = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private BluetoothDevice? _bluetoothDevice;
    private CancellationTokenSource? _cancelReadTokenSource;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked, so only the first of Dispose or DisposeAsync does any
    /// teardown.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Holds the device and service from the last successful connect; CloseSocket disposes it and
    /// sets it to null.
    /// </summary>
    private CompositeDisposable _socketDisposables = [];
    private Task? _readTask;
    private StreamSocket? _socket;
    private DataWriter? _writer;

    /// <summary>
    /// Private, so instances are only built by Create after its checks pass.
    /// </summary>
    private BluetoothGnssDataProvider(DeviceInformation deviceInformation,
        ILogger<BluetoothGnssDataProvider> logger)
    {
        _deviceInformation = deviceInformation ?? throw new ArgumentNullException(nameof(deviceInformation));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async ValueTask DisposeAsync()
    {
        // The lock wait below gives up after one second, and teardown goes ahead whether or not
        // the lock was acquired.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        await _portLock.WaitAsync(TimeSpan.FromSeconds(1));

        // The socket is closed before the read task is awaited, so a read still pending on it ends
        // instead of waiting for more data.
        CloseSocket();

        if (_readTask is not null)
        {
            if (_cancelReadTokenSource is not null) await _cancelReadTokenSource.CancelAsync();

            await _readTask.ConfigureAwait(false);
            _readTask = null;
            _cancelReadTokenSource = null;
        }

        _portLock?.Dispose();
        _writeLock?.Dispose();
        _readComplete?.Dispose();
    }

    public bool IsEnabled
    {
        get;
        private set;
    }

    public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;
    /// <summary>
    /// Both accessors are empty, so handlers added here are dropped and this event is never raised.
    /// </summary>
    public event EventHandler PulseReceived
    {
        add { }
        remove { }
    }

    public event EventHandler<GnssDeviceErrorEventArgs>? Error;

    public async Task Disable()
    {
        await _portLock.WaitAsync();

        try
        {
            if (!IsEnabled)
                return;

            // Cancelling before CloseSocket matters: the read loop then sees its own token
            // cancelled and exits without raising Error.
            if (_cancelReadTokenSource is not null) await _cancelReadTokenSource.CancelAsync();

            CloseSocket();

            if (_readTask is not null)
            {
                await _readTask.ConfigureAwait(false);
                _readTask = null;
                _cancelReadTokenSource = null;
            }
        }
        finally
        {
            _portLock.Release();
        }
    }

    /// <summary>
    /// A null token is treated as CancellationToken.None. The port lock is held for the whole
    /// connect, including retries and the one-second wait for data.
    /// </summary>
    public async Task Enable(CancellationToken? cancellationToken = default)
    {
        var actualToken = cancellationToken ?? CancellationToken.None;

        await _portLock.WaitAsync(actualToken);

        try
        {
            if (IsEnabled)
                return;

            // The policy retries any exception except OperationCanceledException, waiting 100 ms
            // between tries, so this lambda runs at most three times.
            await ConnectPolicy.ExecuteAsync(async () =>
            {
                // Checked at the start of each attempt; the cancellation exception is not retried,
                // so it ends Enable at once.
                actualToken.ThrowIfCancellationRequested();
                var device = await BluetoothDevice.FromIdAsync(_deviceInformation.Id);
                _bluetoothDevice = device ??
                                   throw new IOException("The bluetooth device was not found");

                device.ConnectionStatusChanged += OnBluetoothConnectionStatusChanged;

                _logger.LogDebug("Attempting bluetooth connection to {0}", _deviceInformation.Name);

                // Uncached forces a fresh service query instead of reusing results cached from
                // earlier lookups.
                var result = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort,
                    BluetoothCacheMode.Uncached);
                var service = result.Services.FirstOrDefault();

                if (service == null)
                {
                    _logger.LogWarning("Failed to get RfcommServices for Id {id}", RfcommServiceId.SerialPort);
                    throw new IOException("Could not find the serial port for the bluetooth device");
                }

                var socket = new StreamSocket();
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName);

                _socket = socket;

                _logger.LogDebug("Connected to bluetooth device {host} {service}", service.ConnectionHostName,
                    service.ConnectionServiceName);

                _writer = new DataWriter(socket.OutputStream);
                // The state is marked enabled before the read loop starts, so a failure in the
                // loop can still be reported and cleared through CloseSocket.
                UpdateIsEnabled(true);
                _cancelReadTokenSource = new CancellationTokenSource();
                _readComplete.Reset();
                _readTask = ReadData(socket.InputStream, _cancelReadTokenSource.Token);
                _socketDisposables = [device, service];

                // Wait briefly for some data. This allows for requesting system information if available.
                await TryWaitForDataReceived(TimeSpan.FromSeconds(1), actualToken);
            }).ConfigureAwait(false);
        }
        finally
        {
            _portLock.Release();
        }
    }

    public event EventHandler? IsEnabledChanged;

    /// <summary>
    /// Adds a temporary DataReceived handler that completes the task on the first chunk. Any
    /// exception from the wait is caught and ignored, so a device that sends nothing never fails
    /// Enable.
    /// </summary>
    private async Task TryWaitForDataReceived(TimeSpan timeout, CancellationToken token = default)
    {
        var tcs = new TaskCompletionSource();
        DataReceived += Handler;

        try
        {
            await tcs.Task.WithTimeout(timeout, token);
        }
        catch
        {
            // ignored
        }
        finally
        {
            // The handler is removed on every path, so later data does not touch a finished task
            // source.
            DataReceived -= Handler;
        }

        return;

        void Handler(object? sender, GnssDataReceivedEventArgs e)
        {
            tcs.TrySetResult();
        }
    }

    /// <summary>
    /// On any write failure the error is logged and Disable is called, which takes _portLock; the
    /// exception is not rethrown. A call while disabled finds _writer null, and the resulting
    /// exception takes the same path.
    /// </summary>
    public async ValueTask SendCommand(string text)
    {
        await _writeLock.WaitAsync();

        try
        {
            try
            {
                _logger.LogTrace("B-TX: {text}", text);
                _writer!.WriteString(text);
                await _writer!.StoreAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, $"An error occurred while sending data to the bluetooth device");
                await Disable();
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Same flow as the string overload, but without the trace log of the outgoing data.
    /// </summary>
    public async ValueTask SendCommand(byte[] data)
    {
        await _writeLock.WaitAsync();

        try
        {
            try
            {
                _writer!.WriteBytes(data);
                await _writer!.StoreAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, $"An error occurred while sending data to the bluetooth device");
                await Disable();
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    ///     Disposes the provider.
    /// </summary>
    public void Dispose()
    {
        // The token is cancelled before CloseSocket so the read loop exits quietly. The thread
        // then blocks on _readComplete instead of awaiting the task.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _portLock.Wait(TimeSpan.FromSeconds(1));

        _cancelReadTokenSource?.Cancel();
        CloseSocket();
        if (_readTask is not null)
            _readComplete?.Wait();

        _portLock?.Dispose();
        _writeLock?.Dispose();
        _readComplete?.Dispose();
        _readTask = null;
        _cancelReadTokenSource = null;
    }
    /// <summary>
    /// Each failed check throws: InvalidOperationException when permission is not granted,
    /// IOException when access is denied by the user, the device is missing, or no serial service
    /// is found. The device opened here is only used for validation; Enable opens its own.
    /// </summary>
    public static async Task<BluetoothGnssDataProvider> Create(DeviceInformation deviceInformation,
        IPermissionsService permissions, ILogger<BluetoothGnssDataProvider> logger,
        CancellationToken cancellationToken)
    {
        // obtains access to bluetooth.
        var bluetoothPermission = await permissions.RequestBluetoothPermission(cancellationToken).ConfigureAwait(false);

        if (bluetoothPermission != BluetoothPermission.Allowed)
        {
            var error = bluetoothPermission switch
            {
                BluetoothPermission.NotAvailable => "The device does not have bluetooth capabilities",
                BluetoothPermission.Denied => "Bluetooth permissions were denied",
                _ => $"Bluetooth discovery was not possible due to permission result {bluetoothPermission}"
            };
            logger.LogWarning(error);
            throw new InvalidOperationException(error);
        }

        var access = DeviceAccessInformation.CreateFromId(deviceInformation.Id).CurrentStatus;

        if (access == DeviceAccessStatus.DeniedByUser)
            throw new IOException(
                "Connecting to the device is not allowed. Permission needs to be granted in privacy settings.");

        using var device = await BluetoothDevice.FromIdAsync(deviceInformation.Id);

        if (device is null)
            throw new IOException("The bluetooth device was not found");

        try
        {
            // Pairing is only tried when the device is unpaired but can pair. A result other than
            // Paired is not treated as an error, and the service lookup still decides the outcome.
            if (!device.DeviceInformation.Pairing.IsPaired && device.DeviceInformation.Pairing.CanPair)
            {
                logger.LogInformation("Attempting to pair with {0}.", deviceInformation.Name);

                var pairingResult = await PairAsync(deviceInformation).ConfigureAwait(false);

                if (pairingResult is DevicePairingResultStatus.Paired)
                    logger.LogInformation("Paired with {0}.", deviceInformation.Name);
            }


            cancellationToken.ThrowIfCancellationRequested();

            // Unlike Enable, no cache mode is passed here, so cached service results may be used.
            var result = await device.GetRfcommServicesForIdAsync(
                RfcommServiceId.SerialPort);

            var service = result.Services.FirstOrDefault();

            if (service == null)
                throw new IOException("Could not find the serial port for the bluetooth device");

            return new BluetoothGnssDataProvider(deviceInformation, logger);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs custom pairing that offers confirm-only and PIN pairing. The handler is attached only
    /// for the duration of this call. Pairing kinds other than the two handled are not accepted by
    /// the handler.
    /// </summary>
    private static async Task<DevicePairingResultStatus> PairAsync(DeviceInformation deviceInformation)
    {
        try
        {
            deviceInformation.Pairing.Custom.PairingRequested += Handler;

            var result = await deviceInformation.Pairing.Custom.PairAsync(
                DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ProvidePin,
                DevicePairingProtectionLevel.None);

            return result.Status;
        }
        finally
        {
            deviceInformation.Pairing.Custom.PairingRequested -= Handler;
        }

        static void Handler(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    args.Accept();
                    break;
                // assume 0000 for pin only; some devices may have a different pin based on their programming
                case DevicePairingKinds.ProvidePin:
                    args.Accept("0000");
                    break;
            }
        }
    }

    /// <summary>
    /// Every step is null-guarded, so this can run more than once, for example from the read loop
    /// and then from Disable. The writer's stream is detached before the socket is disposed.
    /// </summary>
    private void CloseSocket()
    {
        _writer?.DetachStream();
        _writer = null;

        _socket?.Dispose();
        _socket = null;

        if (_bluetoothDevice is not null)
        {
            _bluetoothDevice.ConnectionStatusChanged -= OnBluetoothConnectionStatusChanged;
            _bluetoothDevice = null;
        }

        _socketDisposables?.Dispose();
        _socketDisposables = null;

        // IsEnabledChanged is raised on every call, even when the provider was already disabled.
        UpdateIsEnabled(false);
    }

    private void OnBluetoothConnectionStatusChanged(BluetoothDevice sender, object args)
    {
        // Only transitions away from Connected matter, and disconnects seen after Disable are
        // ignored because IsEnabled is already false.
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
            return;

        if (!IsEnabled)
            return;

        _logger.LogWarning("Bluetooth device {Name} disconnected", sender.Name);
        Error?.Invoke(this, new GnssDeviceErrorEventArgs(new IOException("Bluetooth device disconnected"), true));
        CloseSocket();
    }

    /// <summary>
    ///     Reads data from the socket, raising an event for received data.
    /// </summary>
    private async Task ReadData(IInputStream reader, CancellationToken cancellationToken) {
        // Wraps the WinRT input stream as a .NET stream with a 4096-byte buffer, so reads go
        // through an ordinary ReadAsync.
        var buffer = reader.AsStreamForRead(4096);

        try {
            while (!cancellationToken.IsCancellationRequested) {
                try {
                    // Each chunk gets a freshly rented 4096-byte block. The args are disposed as
                    // soon as the handlers return, so handlers should not keep them past the call.
                    var owner = MemoryPool<byte>.Shared.Rent(4096);
                    var numReceived = await buffer.ReadAsync(owner.Memory, cancellationToken);

                    // A read that returns zero bytes means the device closed the link, which is
                    // reported as a disconnect unless this loop's own token was cancelled.
                    if (numReceived <= 0) {
                        owner.Dispose();
                        if (!cancellationToken.IsCancellationRequested) {
                            _logger.LogWarning("Bluetooth device closed the connection");
                            Error?.Invoke(this, new GnssDeviceErrorEventArgs(new IOException("Bluetooth device disconnected"), true));
                            CloseSocket();
                        }
                        break;
                    }

                    using var args = GnssDataReceivedEventArgs.Create(owner, numReceived, null);
                    DataReceived?.Invoke(this, args);
                }
                catch (OperationCanceledException be) {
                     if (!cancellationToken.IsCancellationRequested) {
                         _logger.LogWarning(be, "An error occurred while reading data from the bluetooth device");
                        Error?.Invoke(this, new GnssDeviceErrorEventArgs(be, true));
                        CloseSocket();
                        break;
                    }
                }
                catch (Exception e) {
                    _logger.LogWarning(e, "An error occurred while reading data from the bluetooth device");
                    Error?.Invoke(this, new GnssDeviceErrorEventArgs(e, true));
                    CloseSocket();
                    break;
                }
            }
        }
        finally {
            _readComplete.Set();
        }
    }
    /// <summary>
    /// Handlers run on the calling thread, which can be the read loop or the Bluetooth status
    /// callback.
    /// </summary>
    private void UpdateIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
        IsEnabledChanged?.Invoke(this, EventArgs.Empty);
    }
}
