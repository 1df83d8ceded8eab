using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Ntrip;

/// <summary>
/// Configures NTRIP settings based on the device type
/// </summary>
public class NtripController : IDisposable
{
    /// <summary>
    /// This limit applies both to quick successive drops and to reconnect tries per drop.
    /// </summary>
    private const int MaxReconnectAttempts = 4;
    private CancellationToken _cancellationToken;
    private CancellationTokenSource _cancellationTokenSource;
    private NtripConnectionState _connectionState;
    private IGnssDataProvider _dataProvider;
    private readonly INmeaGnssDevice _device;
    private bool _isPermanentDisconnect;
    private int _lastByteCount;
    private readonly Stopwatch _lastByteCountLog = new();
    private readonly Stopwatch _lastUnexpectedDisconnect = new();
    private NtripStream _ntripStream;
    private readonly ISocketProvider _socketProvider;
    private readonly List<Tuple<DateTime, LogLevel, string>> _statusLog = new();
    private NtripState _state;
    private int _subsequentDisconnects;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// GGA is sent every 9.5 s.
    /// </summary>
    private const int SendGgaDelay = 9500;

    /// <summary>
    /// Creates a <see cref="NtripController"/> that automatically connects to the correct Ntrip settings based on the device type
    /// </summary>
    /// <param name="device">The GNSS receiver that is both a <see cref="INmeaProvider"/> (to get the GGA) and <see cref="ICommandDevice"/> (to send RTCM data)</param>
    /// <param name="socketProvider">A socket provider to create the data stream(s) for NTRIP data</param>
    /// <param name="dataProvider">An <see cref="IGnssDataProvider"/> to send RTCM data to. If the device is of this type, that is preferred</param>
    /// <param name="loggerFactory">A logger factory to create application logs for Ntrip and Device messages</param>
    /// <exception cref="ArgumentNullException"></exception>
    public NtripController(INmeaGnssDevice device, IGnssDataProvider dataProvider, ISocketProvider socketProvider, ILoggerFactory loggerFactory)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _dataProvider = dataProvider;
        _socketProvider = socketProvider;
        _device.GnssPositionStatusChanged += OnGnssStatusChanged;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        Logger = loggerFactory.CreateLogger<NtripController>();
        _connectionState = NtripConnectionState.Disconnected;
    }

    /// <summary>
    /// Flag for whether the NTRIP stream has been connected to the caster
    /// can be true even before data is being sent from the caster
    /// </summary>
    public bool Connected { get; private set; }

    /// <summary>
    /// If connected, this is the NTRIP stream being used as a source of RTCM data
    /// that is sent to the device
    /// </summary>
    public NtripStream ConnectedStream => _ntripStream;

    /// <summary>
    /// Indicates whether an NTRIP connection is being attempted, is established, or is no longer viable
    /// </summary>
    public NtripConnectionState ConnectionState
    {
        get => _connectionState;
        set
        {
            var oldState = _connectionState;
            _connectionState = value;
            RaiseConnectionStateChanged(value, oldState);
        }
    }

    protected ILogger Logger { get; }

    /// <summary>
    /// Start an NTRIP connection from a profile, credentials will be pulled from the NTRIP profile
    /// </summary>
    /// <param name="profile">The profile containing all connection info needed to connect</param>
    /// <param name="proxyCredentials">Credentials to connect to a proxy server if required</param>
    /// <param name="token">A cancellation token for the connection process</param>
    /// <returns>A <see cref="Task"/> returning the task of the connection, before it is complete</returns>
    public Task Connect(NtripProfile profile, ProxyCredentials proxyCredentials = null, CancellationToken token = default)
    {
        // set properties from profile into connection to caster
        var authenticationType =
            string.IsNullOrWhiteSpace(profile.Username) && string.IsNullOrWhiteSpace(profile.Password)
                ? NTripAuthenticationType.None
                : NTripAuthenticationType.Basic;

        // Null username or password becomes an empty string, so the credential is always
        // constructed.
        var credentials = new System.Net.NetworkCredential(profile.Username ?? string.Empty, profile.Password ?? string.Empty);

        // A null or non-numeric port makes int.Parse throw before any connection work. SendGga
        // defaults to true and TLS to false when unset.
        return Connect(profile.CasterAddress ?? string.Empty, int.Parse(profile.Port), profile.MountPoint ?? string.Empty,
            authenticationType, credentials, profile.SendGga ?? true, profile.UseTlsSsl ?? false, proxyCredentials,
            useDirectIp: false, token);
    }

    /// <summary>
    /// Start an NTRIP connection
    /// </summary>
    /// <param name="hostName">The HTTP address for the NTRIP caster</param>
    /// <param name="port">The HTTP port for the NTRIP caster</param>
    /// <param name="mountpoint">The mount point for a specific NTRIP data source</param>
    /// <param name="authenticationType"><see cref="NTripAuthenticationType"/></param>
    /// <param name="credentials">A set of network credentials (username and password) required for caster authentication</param>
    /// <param name="sendGga">If the data provided is a network request that requires latitude and longitude, this setting should be true</param>
    /// <param name="useTlsSsl">Alter the connection to use TLS/SSL before NTRIP authentication</param>
    /// <param name="proxyCredentials">Use if credentials are required for a proxy server</param>
    /// <param name="useDirectIp">If the data is being provided directly from Hemisphere's receivers, then there is no HTTP requests and this should be set to true</param>
    /// <param name="token">A cancellation token for the connection process</param>
    /// <returns>A <see cref="Task"/> returning the task of the connection, before it is complete</returns>
    public async Task Connect(
        string hostName, int port, string mountpoint,
        NTripAuthenticationType authenticationType, System.Net.NetworkCredential credentials,
        bool sendGga, bool useTlsSsl, ProxyCredentials proxyCredentials,
        bool useDirectIp, CancellationToken token = default
    )
    {
        try
        {
            // Counters are per connection, so the 5 s throughput window starts from zero.
            TotalBytesReceived = 0;
            _lastByteCount = 0;

            // Direct IP never sends GGA. Otherwise GGA is sent when the caller asks for it, or
            // when the caster's source table marks the mount point as needing NMEA.
            var sendGgaForConnection = sendGga && !useDirectIp;
            // if not using direct IP and GGA was not requested, challenge the caster to determine if GGA is required
            if (!sendGgaForConnection && !useDirectIp)
            {
                // A null result (table not fetched, mount point missing, or an exception) is
                // treated as "not required", so the connection goes ahead without GGA.
                sendGgaForConnection = (await CheckIfNmeaRequired(hostName, port, mountpoint, useTlsSsl,
                    proxyCredentials, token: token)
                    .ConfigureAwait(false)) ?? false;
            }

            State = NtripState.Connecting;
            // The permanent flag is cleared so that drops on this new connection can trigger
            // reconnects again.
            _isPermanentDisconnect = false;
            _subsequentDisconnects = 0;

            Log(LogLevel.Info,
                useDirectIp
                    ? "RTK Direct IP connection initiated."
                    : $"NTRIP connection initiated for mountpoint: {mountpoint}");

            if (Connected)
            {
                Log(LogLevel.Warn,
                    useDirectIp
                        ? "NTRIP was connected previously when Direct IP connect was called."
                        : $"NTRIP was connected previously when connect was called for mountpoint {mountpoint}");
                // A previous live connection is closed internally so that it does not mark this
                // new one as permanent.
                Disconnect(true);
            }
            // The old stream is detached and disposed even if it never connected, so its events
            // cannot reach this controller.
            if (_ntripStream != null)
            {
                Logger.LogDebug("Disconnecting from previous NTRIP stream events");
                _ntripStream.Disconnected -= OnNtripStreamDisconnected;
                _ntripStream.RtcmDataAvailable -= OnRtcmDataReceived;
                _ntripStream.Dispose();
            }

            _ntripStream = new NtripStream(hostName, port, mountpoint, _socketProvider, authenticationType, credentials,
                sendGgaForConnection, _device, useTlsSsl, proxyCredentials, _loggerFactory, token);

            _ntripStream.Disconnected += OnNtripStreamDisconnected;
            _ntripStream.RtcmDataAvailable += OnRtcmDataReceived;

            var connect = useDirectIp
                ? _ntripStream.ConnectDirectIpAsync()
                : _ntripStream.ConnectAsync();

            // The connect task is polled every 100 ms instead of awaited so that it can be timed
            // out after 30 s. The connect task itself is not cancelled here.
            var sw = Stopwatch.StartNew();
            while (!connect.IsCompleted)
            {
                if (sw.ElapsedMilliseconds > 30000)
                {
                    throw new TimeoutException($"Time out connecting to {(useDirectIp ? hostName : mountpoint)}");
                }

                // A cancelled token makes this throw OperationCanceledException. The catch below
                // then logs it, tears down the connection and rethrows.
                await Task.Delay(100, token);
            }

            if (connect.IsFaulted)
            {
                // When the fault holds exactly one inner exception, it is rethrown as is so
                // callers see the real type, such as a socket or authentication error. Otherwise
                // it is wrapped with the first inner message.
                if(connect.Exception?.InnerExceptions.Count == 1 && connect.Exception.InnerException != null)
                {
                    throw connect.Exception.InnerException;
                }

                throw new Exception($"Failed to connect: {(connect.Exception?.InnerException?.Message ?? connect.Exception?.Message)}", connect.Exception);
            }

            // ConnectionStateChanged handlers run here, before Connected becomes true on the next
            // line.
            ConnectionState = NtripConnectionState.Connected;
            Connected = true;
            if (_device is HemisphereReceiver hemisphereReceiver)
            {
                // A new connection clears the last correction match so that stale data is not
                // reported.
                hemisphereReceiver.LastCorrectionMatchTimeStamp = null;
            }

            // This is attached on every successful connect and removed only in Disconnect when a
            // stream exists.
            _device.GgaReceived += OnGgaReceived;

            // The loop follows the GGA decision made for this connection.
            if (sendGgaForConnection)
            {
                // The previous loop's source is disposed before it is replaced. Linking to the
                // caller's token means that cancelling the connect token also stops the GGA loop.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                _cancellationToken = _cancellationTokenSource.Token;
                StartSendGgaLoop().SafeFireAndForget();
            }
            else
            {
                _cancellationToken = token;
            }
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, ex.Message);
            State = NtripState.Disconnected;
            // The disconnect is internal, so a later reconnect is not blocked. Passing unexpected
            // makes State end up Disconnected and raises Disconnected with Unexpected set.
            Disconnect(true, true);
            throw;
        }
    }

    /// <summary>
    /// Subscribe to be notified that the state of the connection has changed (connecting, connected)
    /// </summary>
    public event EventHandler<NtripConnectionStateChangedEventArgs> ConnectionStateChanged;

    /// <summary>
    /// Directives the controller that we do not want the connection to persist even if this object is told that the GNSS receiver has reconnected
    /// </summary>
    public void Disconnect()
    {
        Disconnect(false);
    }

    /// <summary>
    /// Receive a notification when the underlying stream has been disconnected. This means that even if
    /// the <see cref="NtripController"/> is using it (say, after the GNSS receiver regains signal) it is no
    /// longer available.
    /// This is primarily useful when the <see cref="StartNtripConfiguration"/> is being used as the
    /// associated <see cref="ICommandDevice"/> must also formally disconnect that stream.
    /// </summary>
    public event EventHandler<NtripStreamDisconnectedEventArgs> Disconnected;

    public event EventHandler<Tuple<DateTime, LogLevel, string>> LogStatusChanged;

    /// <summary>
    /// When the NTRIP controller is decides to use profiles it must call this for configurations to persist
    /// If you need access to the receiver configuration for the NTRIP components, refer to <see cref="StartNtripConfiguration"/>
    /// </summary>
    /// <param name="configurationManager"></param>
    public void RegisterReceiverConfigurations(IConfigurationManager configurationManager)
    {
        var proxyServerConfiguration = new NtripProxyServerConfiguration();
        var avoidHttpProxyConfiguration = new NtripUseTlsConfiguration();
        var configuration = new NtripConfiguration(avoidHttpProxyConfiguration, proxyServerConfiguration, _socketProvider, _loggerFactory);
        var directIpConfiguration = new DirectIpConfiguration();
        var rtkProtocolConfiguration = new RtkProtocolConfiguration(configuration, directIpConfiguration);
        StartNtripConfiguration = new NtripStartConfig(this, configuration, avoidHttpProxyConfiguration, proxyServerConfiguration, rtkProtocolConfiguration, directIpConfiguration, _loggerFactory.CreateLogger<NtripStartConfig>());

        configurationManager.RegisterGroup(NtripConfigurationGroup, Resources.NtripConfigurationGroup);
        configurationManager.Register(rtkProtocolConfiguration, NtripConfigurationGroup);
        configurationManager.Register(configuration, NtripConfigurationGroup);
        configurationManager.Register(directIpConfiguration, NtripConfigurationGroup);
        configurationManager.Register(StartNtripConfiguration, NtripConfigurationGroup);

        configurationManager.RegisterGroup(NtripAdvancedConfigurationGroup, "Advanced",
            NtripConfigurationGroup);
        configurationManager.Register(avoidHttpProxyConfiguration, NtripAdvancedConfigurationGroup);
        configurationManager.Register(proxyServerConfiguration, NtripAdvancedConfigurationGroup);
    }

    /// <summary>
    /// Notifies listeners that the state of NTRIP has changed (corrections applied, connected but not receiving data, etc.)
    /// </summary>
    public event EventHandler StateChanged;

    /// <summary>
    /// UpdateDataProvider
    /// </summary>
    /// <param name="dataProvider"></param>
    public void UpdateDataProvider(IGnssDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    /// <summary>
    /// Used to access a full log of everything NTRIP has done to date
    /// The <see cref="NtripController"/> is not disposed until software closes
    /// so this should contain every step of every connection blow by blow
    /// </summary>
    public IReadOnlyList<Tuple<DateTime, LogLevel, string>> StatusLog => _statusLog;

    protected void Log(LogLevel level, string format, params object[] parameters)
    {
        // The format uses composite placeholders such as {0}. Braces in the format that do not
        // match a parameter make this throw FormatException.
        var message = string.Format(format, parameters);
        Log(level, message);
    }

    protected void Log(LogLevel level, string message)
    {
        switch (level)
        {
            case LogLevel.Info:
                // The message is passed as a template argument so that braces inside it are not
                // parsed as placeholders.
                Logger.LogInformation("{0}", message);
                break;
            case LogLevel.Debug:
                Logger.LogDebug("{0}", message);
                break;
            case LogLevel.Warn:
                Logger.LogWarning("{0}", message);
                break;
            case LogLevel.Error:
                Logger.LogError("{0}", message);
                break;
            case LogLevel.Fatal:
                Logger.LogCritical("{0}", message);
                break;
            case LogLevel.AdvancedDebug:
                Logger.LogTrace("{0}", message);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(level), level, null);
        }

        lock (_statusLog)
        {
            _statusLog.Add(new Tuple<DateTime, LogLevel, string>(DateTime.Now, level, message));
            // Each add is followed by at most one removal, so the log never holds more than 200
            // entries, oldest first.
            const int maxSize = 200;
            if (_statusLog.Count > maxSize)
            {
                _statusLog.RemoveAt(0);
            }
        }

        RaiseLogStatusChanged(level, message);
    }

    protected void RaiseLogStatusChanged(LogLevel level, string message)
    {
        RaiseLogStatusChanged(new Tuple<DateTime, LogLevel, string>(DateTime.Now, level, message));
    }

    protected virtual void RaiseLogStatusChanged(Tuple<DateTime, LogLevel, string> e)
    {
        LogStatusChanged?.Invoke(this, e);
    }

    protected virtual void RaiseStateChanged()
    {
        if (StateChanged is { } handlers)
        {
            handlers(this, EventArgs.Empty);
        }
        else
        {
            Log(LogLevel.Debug, "No handlers to listen for NTRIP state change to {0}", State);
        }
    }

    /// <summary>
    /// The group ids sit at the top of the int range, with Advanced registered as a child of the
    /// main NTRIP group.
    /// </summary>
    public const int NtripAdvancedConfigurationGroup = int.MaxValue - 1;

    public const int NtripConfigurationGroup = int.MaxValue;

    /// <summary>
    /// Retrieve the startup configuration settings for NTRIP.
    /// </summary>
    public NtripStartConfig StartNtripConfiguration { get; private set; }

    /// <summary>
    /// Current status of the NTRIP service
    /// </summary>
    public NtripState State
    {
        get => _state;
        private set
        {
            // StateChanged is raised only on an actual change.
            if (_state != value)
            {
                _state = value;
                RaiseStateChanged();
            }
        }
    }

    public int TotalBytesReceived { get; private set; }

    private void CancelGgaLoop()
    {
        // Cancel is issued only once per source.
        if (_cancellationTokenSource is { IsCancellationRequested: false })
        {
            Logger.LogDebug("Cancelling GGA Loop");
            _cancellationTokenSource.Cancel();
        }
    }

    private async Task<bool?> CheckIfNmeaRequired(string hostName, int port, string mountpoint, bool useTlsSsl,
        ProxyCredentials proxyCredentials, CancellationToken token)
    {
        try
        {
            var source = await NtripSourceTable.Fetch(hostName, port, _socketProvider,
                _loggerFactory.CreateLogger<NtripSourceTable>(), useTlsSsl, proxyCredentials, token: token)
                .ConfigureAwait(false);
            if (source != null)
            {
                NtripStreamDescriptor mountPointInfo = null;
                foreach (var stream in source.Streams)
                {
                    if (stream.MountPoint == mountpoint)
                    {
                        mountPointInfo = stream;
                        break;
                    }
                }

                if (mountPointInfo != null)
                {
                    if (mountPointInfo.NmeaRequired)
                    {
                        Log(LogLevel.Warn,
                            "GGA is required for this caster although it was not specified");
                        return true;
                    }

                    return false;
                }

                Log(LogLevel.Warn, "Could not find {0} mount point in list of available mountpoints", mountpoint);
            }
            else
            {
                Log(LogLevel.Warn, "Failed to fetch source table");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
        }

        return null;
    }

    /// <summary>
    /// Only a disconnect from outside (isInternal false) sets the permanent flag, which stops
    /// HandleDisconnectEvent from reconnecting.
    /// </summary>
    private void Disconnect(bool isInternal, bool unexpected = false)
    {
        if (!isInternal)
        {
            _isPermanentDisconnect = true;
        }

        if (_ntripStream is not null)
        {
            Log(LogLevel.Info, "NTRIP disconnecting: {0}", _ntripStream.Mountpoint);
            // Handlers are detached before the stream is closed so that the stream's own
            // Disconnected event does not re-enter HandleDisconnectEvent.
            _ntripStream.Disconnected -= OnNtripStreamDisconnected;
            _ntripStream.RtcmDataAvailable -= OnRtcmDataReceived;
            _device.GgaReceived -= OnGgaReceived;

            // The stream is told to disconnect only if it actually connected. A failure there is
            // logged and does not stop the teardown.
            if (Connected)
            {
                try
                {
                    _ntripStream.Disconnect();
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, ex.Message);
                }
            }

            ConnectionState = NtripConnectionState.Disconnected;
            RaiseDisconnected(unexpected);
        }
        else if (Connected)
        {
            Log(LogLevel.Warn, "NTRIP stream was null when disconnect requested");
        }

        CancelGgaLoop();

        State = unexpected ? NtripState.Disconnected : NtripState.Inactive;
        Connected = false;
    }

    private async Task HandleDisconnectEvent(NtripStreamDisconnectedEventArgs args)
    {
        // The user asked to stop, so even an unexpected drop is not retried.
        if (_isPermanentDisconnect)
        {
            Disconnect(isInternal: false, args.Unexpected);
            ConnectionState = NtripConnectionState.Disconnected;
        }
        else if (args.Unexpected)
        {
            Logger.LogWarning("Unexpected NTRIP disconnect");
            // We're no longer connected due to connectivity problem
            // Try to reconnect and don't change State
            if (_lastUnexpectedDisconnect.ElapsedMilliseconds is > 0 and < 10000)
            {
                _subsequentDisconnects++;
                // After 4 quick drops in a row, the controller gives up instead of starting
                // another reconnect cycle. The counters are cleared so that a later connection
                // starts fresh.
                if (_subsequentDisconnects >= MaxReconnectAttempts)
                {
                    Log(LogLevel.Warn, "Cannot maintain NTRIP connection for mount point: {0}",
                        _ntripStream.Mountpoint);
                    Disconnect(isInternal: true, unexpected: true);
                    ConnectionState = NtripConnectionState.Disconnected;
                    _subsequentDisconnects = 0;
                    _lastUnexpectedDisconnect.Reset();
                    return;
                }
            }
            else
            {
                _subsequentDisconnects = 0;
            }

            // Reconnecting is pointless while the receiver itself is disabled.
            if (!_device.IsEnabled)
            {
                Log(LogLevel.Warn, "NTRIP connection lost because receiver is no longer connected");
                Disconnect(isInternal: true, unexpected: true);
                return;
            }

            // In case we get multiple disconnects in a row, delay to give the receiver time to get into a state where
            // it will accept our connection
            _lastUnexpectedDisconnect.Restart();
            Log(LogLevel.Warn, "NTRIP connection lost, attempting to reconnect.");

            // The waits use the current connection's token. If that token is cancelled, the reconnect ends
            // by throwing, and the stream stays disconnected.
            await Task.Delay(500, _cancellationToken).ConfigureAwait(false);
            for (var numberRetries = 0; numberRetries < MaxReconnectAttempts; numberRetries++)
            {
                Log(LogLevel.Debug, "Attempting NTRIP reconnect {0}", numberRetries + 1);
                var reconnectSucceed = await _ntripStream.TryReconnect().ConfigureAwait(false);
                if (reconnectSucceed)
                {
                    Log(LogLevel.Info, "NTRIP connection restored for mountpoint: {0}.", _ntripStream.Mountpoint);
                    return;
                }

                if (numberRetries != MaxReconnectAttempts - 1)
                {
                    // The back-off between tries is 1800, 2800 and 3800 ms, with no wait after the
                    // fourth try. That adds about 8.9 s of waiting, including the first 500 ms, on
                    // top of the attempt times.
                    await Task.Delay(1800 + 1000 * numberRetries, _cancellationToken).ConfigureAwait(false);
                }
            }

            ConnectionState = NtripConnectionState.Disconnected;
            Log(LogLevel.Warn, "Failed to restore NTRIP connection for mountpoint: {0}.",
                _ntripStream.Mountpoint);
            Disconnect(isInternal: true, unexpected: true);
        }
        else
        {
            ConnectionState = NtripConnectionState.Disconnected;
            Disconnect(isInternal: true, unexpected: false);
        }
    }

    private void OnGgaReceived(object sender, NmeaGgaStringEventArgs e)
    {
        if (Connected)
        {
            // RTK fixed or float means corrections are in use. Autonomous or no fix falls back to
            // Connecting. Any other fix quality leaves State unchanged.
            if (e.GgaString.FixQuality is FixQuality.RTK or FixQuality.RTKFloat)
            {
                State = NtripState.CorrectionsApplied;
            }
            else if (e.GgaString.FixQuality is FixQuality.Invalid or FixQuality.GPS)
            {
                State = NtripState.Connecting;
            }
        }
        else
        {
            State = NtripState.Disconnected;
            Log(LogLevel.Warn, "GGA received but NTRIP was not connected");
        }
    }

    private void OnGnssStatusChanged(object sender, GnssPositionStatusChangedEventArgs e)
    {
        if (e.Status == GnssPositionStatus.Disabled)
        {
            if (Connected)
            {
                // The public overload marks the disconnect as permanent, so stream events arriving
                // after the device goes away do not reconnect.
                Disconnect();
                Log(LogLevel.Info, "Device disconnected so NTRIP connection was disconnected");
            }
            else if (State != NtripState.Inactive)
            {
                State = NtripState.Inactive;
                Log(LogLevel.Info, "Device disconnected so NTRIP connection set to inactive");
            }
        }
    }

    private void OnNtripStreamDisconnected(object sender, NtripStreamDisconnectedEventArgs args)
    {
        HandleDisconnectEvent(args).SafeFireAndForget();
    }

    /// <summary>
    /// This is an async void event handler, so the try/catch keeps a send failure from escaping to
    /// the caller's context. Bytes are counted even when there is no provider.
    /// </summary>
    private async void OnRtcmDataReceived(object sender, RtcmDataAvailableEventArgs args)
    {
        if (_dataProvider != null)
        {
            try
            {
                await _dataProvider.SendCommand(args.Data).ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                Log(LogLevel.Error, "Failed to send correction data to GNSS receiver: {0}", ex);
            }
        }
        else
        {
            Log(LogLevel.Warn, "Failed to find a GNSS receiver to send RTCM data to");
        }
        TotalBytesReceived += args.Data.Length;
        // Throughput is logged at most every 5 s. On the first packet the stopwatch is not yet
        // running, so it logs at once with an elapsed time of 0.0 s.
        if (_lastByteCountLog.IsRunning && !(_lastByteCountLog.Elapsed.TotalSeconds > 5.0))
        {
            return;
        }

        // For example, totals of 12000 now and 9000 at the last log give 3000 bytes for that
        // window.
        var received = TotalBytesReceived - _lastByteCount;
        Log(LogLevel.AdvancedDebug, "Received {0} bytes in last {1:N1} sec", received, _lastByteCountLog.Elapsed.TotalSeconds);
        _lastByteCount = TotalBytesReceived;
        _lastByteCountLog.Restart();
    }

    private void RaiseConnectionStateChanged(NtripConnectionState newState, NtripConnectionState oldState)
    {
        ConnectionStateChanged?.Invoke(this, new NtripConnectionStateChangedEventArgs(newState, oldState));
    }

    private void RaiseDisconnected(bool unexpected)
    {
        if (unexpected)
        {
            Log(LogLevel.Warn, "Unexpected NTRIP disconnect");
            State = NtripState.Disconnected;
        }
        else
        {
            State = NtripState.Inactive;
            if (_device is HemisphereReceiver hemisphereReceiver)
            {
                hemisphereReceiver.LastCorrectionMatchTimeStamp = null;
            }
        }

        Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
    }

    private async Task StartSendGgaLoop()
    {
        Logger.LogInformation("Starting GGA send loop at {0} ms interval", SendGgaDelay);
        var retryCount = 0;

        while (!_cancellationToken.IsCancellationRequested)
        {
            try
            {
                await _ntripStream.SendGgaData().ConfigureAwait(false);
                Log(LogLevel.Debug, "Sent gga data");
                await Task.Delay(SendGgaDelay, _cancellationToken).ConfigureAwait(false);
                // The failure count resets only after a send and its full delay both succeed.
                retryCount = 0;
            }
            catch (OperationCanceledException)
            {
                Log(LogLevel.Debug, "canceled gga");
                _cancellationTokenSource.Dispose();
                break;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to send GGA");
                retryCount++;
                // The fifth consecutive failure ends the loop.
                if (retryCount > 4)
                {
                    Logger.LogError(ex, "Repeatedly failed to send GGA");
                    break;
                }

                // Cancellation during this wait escapes the loop body as an exception, because it
                // is outside the try.
                await Task.Delay(1500, _cancellationToken);
            }

            // The loop stops once neither the device nor the data provider is enabled.
            if (!_device.IsEnabled && !(_dataProvider?.IsEnabled ?? false))
            {
                Logger.LogWarning("Device is no longer enabled so GGA loop will be aborted");
                break;
            }
        }

        var hasExplicitlyCanceled = false;
        try
        {
            hasExplicitlyCanceled = _cancellationToken.IsCancellationRequested;
        }
        catch
        {
            Logger.LogError("failed to determine if explicit NTRIP cancellation occurred");
        }
        Logger.Log(hasExplicitlyCanceled ? Microsoft.Extensions.Logging.LogLevel.Information : Microsoft.Extensions.Logging.LogLevel.Warning, "Aborting GGA send loop");
        // If the loop ended on its own while still connected, the controller cancels it and drops
        // the connection as an unexpected internal disconnect. Because stream handlers are
        // detached first, no automatic reconnect follows.
        if (!hasExplicitlyCanceled && Connected)
        {
            Logger.LogWarning("Aborting connection because GGA is failing to send");
            _cancellationTokenSource.Cancel();
            Disconnect(true, true);
        }
    }

    /// <summary>
    /// Dispose this object
    /// </summary>
    public void Dispose()
    {
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _ntripStream?.Dispose();
        _ntripStream = null;
    }
}
