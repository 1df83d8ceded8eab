/*
 * Runs one NTRIP client connection: it opens a plain or TLS socket, with proxy authentication
 * first when a proxy is set, then either sends a caster request or connects straight to a Direct
 * IP stream, and hands received bytes to an NtripStreamParser whose RtcmDataAvailable is
 * forwarded. ConnectAsync tries NTRIP version 2 first and falls back to version 1 on most
 * failures, and it remembers that fallback for later calls. When SendGga is set, the latest GGA
 * with a valid fix from the provider is kept and must be present before the request goes out. A
 * background read loop runs until shutdown, a zero-byte read, a one-minute silence or an error.
 * Disconnect, TryReconnect and Dispose share the socket, the parser and the shutdown flag with
 * that loop.
 */
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Nmea;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Ntrip
{
    public class NtripStream : IDisposable
    {
        #region constructor
        public NtripStream(String hostName, int port, String mountpoint, ISocketProvider socketProvider,
                           NTripAuthenticationType authenticationType, NetworkCredential? credentials,
                           bool sendGga, IGgaProvider? ggaProvider, bool useTlsSsl, ProxyCredentials? proxyCredentials,
                           ILoggerFactory loggerFactory, CancellationToken token)
        {
            // check if the parameter signature is valid.
            if (sendGga && (ggaProvider == null))
            {
                // This is checked first so that a stream which must send GGA always has a provider
                // to hook.
                throw new ArgumentException("GgaProvider cannot be null when SendGga is set to true.");
            }

            _socketProvider = socketProvider;
            _loggerFactory = loggerFactory;
            _token = token;
            
            _logger = loggerFactory.CreateLogger<NtripStream>();

            AuthenticationType = authenticationType;
            Credentials = credentials;
            GgaProvider = ggaProvider;
            HostName = hostName;
            Mountpoint = mountpoint;
            Port = port;
            SendGga = sendGga;
            UseTlsSsl = useTlsSsl;
            ProxyCredentials = proxyCredentials;

            // Hooking in the constructor starts collecting GGA before ConnectAsync, so WaitGga may
            // already find one.
            if (sendGga)
            {
                HookGga();
            }
        }


        #endregion



        #region events
        public event EventHandler<RtcmDataAvailableEventArgs>? RtcmDataAvailable;
        public event EventHandler<NtripStreamDisconnectedEventArgs>? Disconnected;
        #endregion

        #region declarations
        /// <summary>
        /// Size of each receive buffer in bytes, used both by the read loop and by the response
        /// check.
        /// </summary>
        private const int BufferSize = 16384;
        /// <summary>
        /// Poll interval in ms for WaitGga.
        /// </summary>
        private const int GgaSleepCycleTime = 50;

        /// <summary>
        /// Pause in ms after an ICY 200 reply line turns up in the read loop, before a new parser
        /// is made.
        /// </summary>
        private const int Icy200WaitTime = 2000;
        /// <summary>
        /// With the defaults, WaitGga polls up to 2500 / 50 = 50 times, about 2.5 s. The property
        /// is static, so a change affects every stream.
        /// </summary>
        public static int GgaWaitTime { get; set; } = 2500;

        private readonly ILogger _logger;
        private readonly ISocketProvider _socketProvider;



        /// <summary>
        /// Set only to a GGA whose fix is not Invalid; both the connection request and SendGgaData
        /// read it.
        /// </summary>
        private NmeaStringGga? _lastGga;

        private Task? _readTask;

        private byte[]? _receiveBuffer;
        /// <summary>
        /// Set by Disconnect and cleared by each connect; the read loop checks it on every pass and
        /// uses it to tell a requested close from an unexpected one.
        /// </summary>
        private bool _shutdownFlag;
        private IStreamSocket? _socket;
        private NtripStreamParser? _streamParser;
        /// <summary>
        /// Records which connect path ran last, so TryReconnect repeats the same one.
        /// </summary>
        private bool _useDirectIp;
        private readonly ILoggerFactory _loggerFactory;
        private readonly CancellationToken _token;
        #endregion

        #region properties

        /// <summary>
        /// Reflects only the socket, and is false before the first connect.
        /// </summary>
        public bool IsConnected => _socket?.Connected ?? false;
        public NTripAuthenticationType AuthenticationType { get; }
        public NetworkCredential? Credentials { get; }
        public IGgaProvider? GgaProvider { get; }
        public String HostName { get; }
        public String Mountpoint { get; }
        public int Port { get; set;}

        public ProxyCredentials? ProxyCredentials { get; }
        public bool SendGga { get; }
        public bool UseTlsSsl { get; }


        /// <summary>
        /// Starts true; once a version 2 attempt fails and version 1 succeeds, later ConnectAsync
        /// calls go straight to version 1.
        /// </summary>
        private bool _useVersion2 = true;
        #endregion

        #region member functions

        #region Public remember functions

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Unhooks GGA, stops the connection, then waits for the read loop to end before it marks
        /// the stream disposed; errors from the loop task are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            if (GgaProvider != null)
            {
                _logger.LogInformation("Disposing NTRIP stream and disconnecting GGA");
                GgaProvider.GgaReceived -= OnGgaStringReceived;
            }

            Disconnect();

            try
            {
                // Blocks the calling thread until ReadProc returns, which happens at its next
                // check of the flag or when its pending read ends.
                _readTask?.Wait();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cleanup read task");
            }

            IsDisposed = true;
        }

        public async Task ConnectAsync()
        {
            if (IsDisposed)
            {
                throw new InvalidOperationException("NTRIP stream was disposed previously");
            }

            // Reset here so that TryReconnect takes the caster path after this call.
            _useDirectIp = false;

            if (_useVersion2)
            {
                try
                {
                    await InitializeConnection(NtripVersion.Version2);
                }
                catch (Exception ex) when (ex is NtripStreamGgaTimeoutException || (ex is SocketException && ex.IsNetworkException()))
                {
                    // A GGA timeout or a network-level socket error is not a protocol problem, so
                    // it is rethrown without a version 1 retry.
                    throw;
                }
                catch (Exception) when (UseTlsSsl)
                {
                    // Version 1 runs without TLS, so a TLS connection is never retried with it.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, for example a caster that rejects the version 2 request,
                    // gets one version 1 attempt; if that attempt also throws, the flag stays
                    // true.
                    _logger.LogWarning(ex, "V2 connection failed. falling back to V1");
                    await InitializeConnection(NtripVersion.Version1);
                    _useVersion2 = false;
                }
            }
            else
            {
                await InitializeConnection(NtripVersion.Version1);
            }
        }      
        /// <summary>
        /// Direct IP skips the request, the response check and the GGA wait: the socket is opened
        /// and the bytes read go to a non-chunked parser.
        /// </summary>
        public async Task ConnectDirectIpAsync()
        {
            _useDirectIp = true;
            _shutdownFlag = false;
            await InitializeSocket(_socketProvider, UseTlsSsl);

            _streamParser = new NtripStreamParser(useChunkedEncoding: false, _loggerFactory.CreateLogger<NtripStreamParser>());
            // The parser's event is forwarded with the parser as sender.
            _streamParser.RtcmDataAvailable += (sender, args) => RtcmDataAvailable?.Invoke(sender, args);
            InitializeReadTask();
        }



        /// <summary>
        /// The shutdown flag is set first, so the read loop treats the coming socket close as
        /// requested. The parser is disposed and dropped, and a later connect creates a new one.
        /// </summary>
        public void Disconnect()
        {
            _shutdownFlag = true;

            if (_socket?.Connected == true)
            {
                _logger.LogInformation("Disconnecting NTRIP Stream");
                _socket.Shutdown();
            }

            _streamParser?.Dispose();
            _streamParser = null;
        }



        /// <summary>
        /// Sends the latest valid GGA followed by CRLF on the open socket; a connect must have
        /// happened first, since _socket is used directly.
        /// </summary>
        public Task SendGgaData()
        {
            var outText = _lastGga?.RawString;
            _logger.LogTrace("TX: {0}", outText);
            var ggaBytes = Encoding.UTF8.GetBytes((String)outText + "\r\n");
            return _socket!.SendAsync(ggaBytes, _token);
        }

        /// <summary>
        /// Returns false instead of throwing when any step fails, including a null socket before
        /// the first connect.
        /// </summary>
        public async Task<bool> TryReconnect()
        {
            try
            {
                if (_socket!.Connected)
                    Disconnect();

                // Repeats whichever connect path ran last.
                if (_useDirectIp)
                    await ConnectDirectIpAsync();
                else
                    await ConnectAsync();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Private Member Functions

        private void HookGga()
        {
            GgaProvider!.GgaReceived += OnGgaStringReceived;
        }

        /// <summary>
        /// Order matters: open the socket, wait for GGA, send the request, check the reply, then
        /// start the read loop.
        /// </summary>
        private async Task InitializeConnection(NtripVersion ntripVersion)
        {
            _shutdownFlag = false;
            // Initialize connection with the appropriate protocol version which is specified
            var enableTlsSsl = UseTlsSsl && ntripVersion != NtripVersion.Version1;
            await InitializeSocket(_socketProvider, enableTlsSsl);

            // Gga sentence is required to initialize the stream read task (responds with corrections messages).
            // This must be done before sending the NTRIP request, which includes the Gga sentence.
            if (SendGga)
            {
                await WaitGga();
            }

            // Initialize NTRIP client and send an NTRIP stream request to initialize connection with the caster
            var ntripRequestObject = new NtripRequestFactory(_logger)
            {
                NtripVersion = ntripVersion,
                MountPoint = Mountpoint,
                HostAddressAndPort = NtripSourceTable.GetKey(HostName, Port)
            };

            // Basic needs non-null Credentials; the constructor does not check this.
            if (AuthenticationType == NTripAuthenticationType.Basic)
            {
                ntripRequestObject.AuthenticationType = NTripAuthenticationType.Basic;
                ntripRequestObject.Username = Credentials!.UserName;
                ntripRequestObject.Password = Credentials.Password;
            }

            if (SendGga)
            {
                // WaitGga above throws when no GGA arrived, so _lastGga is set by this point.
                ntripRequestObject.GgaSentence = (String)_lastGga!.RawString;
            }

            await _socket!.SendAsync(ntripRequestObject.CreateNtripRequest(), _token);

            // Wait for response from caster, throw if the reply is invalid
            await ValidateResponse(ntripVersion);

            // The loop is started only after the caster reply has passed, so it reads correction
            // data and not the header.
            InitializeReadTask();
        }

        private void InitializeReadTask()
        {
            // The loop runs on the thread pool; the token can also cancel its start.
            _readTask = Task.Run(ReadProc, _token);
        }

        /// <summary>
        /// When a proxy is set, proxy authentication runs first with the target host and port, and
        /// a false result stops the connect. Each connect replaces the receive buffer.
        /// </summary>
        private async Task InitializeSocket(ISocketProvider socketProvider, bool useTlsSsl)
        {
            if (ProxyCredentials is not null)
            {
                var resp = await ProxyAuthenticator.AuthenticateAsync(HostName, Port, ProxyCredentials.HostName, ProxyCredentials.Port, socketProvider, _logger);
                if (!resp)
                {
                    throw new InvalidOperationException("Failed to authenticate with proxy server");
                }
            }

            _receiveBuffer = new byte[BufferSize];
            
            // The TLS choice comes from the caller, so version 1 can open a plain socket even when
            // UseTlsSsl is set.
            _socket = useTlsSsl ? socketProvider.CreateSecureStream() : socketProvider.CreateStream();

            await _socket.ConnectAsync(HostName, Port, _token);
        }

        private void OnDisconnected(bool unexpected)
        {
            Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
        }

        /// <summary>
        /// Runs on the thread that raises the provider's event and only swaps a reference, so
        /// readers see either the old GGA or the new one.
        /// </summary>
        private void OnGgaStringReceived(object? sender, NmeaGgaStringEventArgs e)
        {
            //do not clobber a good quality location
            if (e.GgaString.FixQuality == Positioning.FixQuality.Invalid)
            {
                _logger.LogTrace("Invalid fix in GGA string");
                return;
            }
            _lastGga = e.GgaString;
        }

        private async Task ReadProc()
        {
            try
            {
                // The loop runs while the socket is connected and no shutdown was asked; leaving
                // it through this condition raises no Disconnected event.
                while (_socket!.Connected && !_shutdownFlag)
                {
                    // A read that waits over a minute for data throws a TimeoutException, which
                    // ends the loop and reports the disconnect.
                    var bytesRead = await _socket.ReceiveAsync(_receiveBuffer!, _token).WaitAsync(TimeSpan.FromMinutes(1), _token); // 1 minute timeout
                    // Logs the bytes with CR and LF made visible for trace output.
                    _logger.LogTrace("Rx: {Buffer}", NtripUtil.ExtractString(_receiveBuffer!, 0, bytesRead).Replace("\r", "\\r").Replace("\n", "\\n\n"));

                    // A zero-byte read means the caster closed the connection, so the loop ends
                    // and the disconnect is reported.
                    if (bytesRead == 0)
                    {
                        _logger.LogWarning("NTRIP stream closed by remote host");
                        // Reported as unexpected unless Disconnect had already set the flag.
                        OnDisconnected(unexpected: !_shutdownFlag);
                        break;
                    }

                    // Compares the start of the buffer with the ICY 200 reply. On a match, the
                    // reply line came inside the stream, so after a pause a fresh non-chunked
                    // parser replaces the current one and the bytes of this read are not parsed.
                    if (String.Compare(Encoding.UTF8.GetString(_receiveBuffer!, 0, ICYResponses.Response200.Length), ICYResponses.Response200) == 0) // servers return 200 OK for correction stream
                    {
                        await Task.Delay(Icy200WaitTime, _token);
                        _streamParser = new NtripStreamParser(useChunkedEncoding: false, _loggerFactory.CreateLogger<NtripStreamParser>()); // we must declare a new Stream Parser to make sure it has parsed this essage correctly
                        _streamParser.RtcmDataAvailable += (sender, args) => RtcmDataAvailable?.Invoke(sender, args);
                    }
                    else
                    {
                        // Copies only the bytes read, so stale buffer content past bytesRead is
                        // not parsed.
                        await _streamParser!.ProcessNtripData(_receiveBuffer!.AsSpan(0, bytesRead).ToArray());
                    }
                }
            }
            catch (Exception ex) when (ex.IsNetworkException() && _shutdownFlag)
            {
                // A network error after Disconnect is the expected result of closing the socket,
                // so it is reported as not unexpected.
                _logger.LogWarning(ex, "NTRIP stream closed");
                OnDisconnected(unexpected: false);
            }
            catch (Exception ex) when (ex.IsNetworkException())
            {
                _logger.LogWarning(ex, "NTRIP stream disconnected");
                // A network error with no shutdown asked means the link dropped.
                OnDisconnected(unexpected: true);
            }
            catch (Exception ex)
            {
                // Every other error is also reported as unexpected.
                _logger.LogWarning(ex, "NTRIP stream closed with an error");
                OnDisconnected(unexpected: true);
            }
        }

        private async Task WaitGga()
        {
            // Polls every 50 ms until a GGA arrives or the cycle limit is reached; a GgaWaitTime
            // of 2500 gives 50 cycles. A GgaWaitTime below 50 gives zero cycles and fails at once
            // unless a GGA is already there.
            for (var elapsedWaitCycles = 0; _lastGga == null && elapsedWaitCycles < GgaWaitTime / GgaSleepCycleTime; elapsedWaitCycles++)
            {
                await Task.Delay(GgaSleepCycleTime, _token);
            }

            if (_lastGga == null)
            {
                // ConnectAsync rethrows this type without a version 1 retry.
                throw new NtripStreamGgaTimeoutException(Resources.FailedToReceiveGga);
            }
        }

        /// <summary>
        /// Reads one block after the request; a result of zero bytes counts as success and creates
        /// no new parser.
        /// </summary>
        private async Task ValidateResponse(NtripVersion ntripVersion)
        {
            // check for data.
            var dataCheckBuffer = new byte[BufferSize];

            var bytesRead = await _socket!.ReceiveAsync(dataCheckBuffer, _token);

            if (bytesRead <= 0)
            {
                return;  // success.
            }

            var response = NtripUtil.ExtractString(dataCheckBuffer);

            // An invalid reply throws here, and ConnectAsync turns that into a version 1 attempt
            // unless TLS is on.
            if (!NtripUtil.HasValidResponse(response))
            {
                ThrowExceptionForInvalidServerReply(response);
            }

            // NTRIP 2 casters send the corrections in HTTP chunks.
            _streamParser = new NtripStreamParser(response.Contains("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase),
                _loggerFactory.CreateLogger<NtripStreamParser>());
            // Forwarded like the Direct IP parser, with the parser as sender.
            _streamParser.RtcmDataAvailable += (sender, args) => RtcmDataAvailable?.Invoke(sender, args);

            if (response.Length > 0)
            {
                // The bytes read are passed on, so correction data that came in the same read as
                // the header is not lost.
                await _streamParser.ProcessNtripData(dataCheckBuffer.AsSpan(0, bytesRead).ToArray());
            }
        }

        /// <summary>
        /// Chooses the unauthorized message when the reply contains a 401 status, and the general
        /// failure message otherwise; the full reply is carried in the inner exception.
        /// </summary>
        private void ThrowExceptionForInvalidServerReply(String response)
        {
            var errorMessage = response.Contains("401 Unauthorized")
                                 ? Resources.NtripUnauthorized
                                 : Resources.FailedToInitiateNtripConnection;

            throw new IOException(errorMessage, new InvalidDataException("Invalid server reply:\n" + response));
        }
        #endregion

        #endregion
    }
}
