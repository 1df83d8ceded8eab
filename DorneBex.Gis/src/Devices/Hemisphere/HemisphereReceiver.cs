/*
 * Runs a Hemisphere-style GNSS receiver over a data provider, from detection through configuration
 * and position output. Detection sends a JtCommand info query and may retry it once; Initialize
 * then runs a fixed sequence of queries, registers configuration entries and starts a background
 * JDIFF poller. The poller keeps ActiveCorrectionSource and RequestedCorrectionSource current, and
 * their setters raise events that can trigger Atlas limit checks through OnCorrectionSourceChange.
 * Binary position messages become GnssPosition updates, and unparsed input is scanned for a "BIN"
 * marker so a binary handler can be enabled. The polling task and its token source are shared
 * state: the enable and disable methods create and tear them down, and disposal unhooks the event
 * handlers.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using AsyncAwaitBestPractices;

using Microsoft.Extensions.Logging;

using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Hemisphere.JSI;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Ntrip;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Extends GnssReceiver with Hemisphere command traffic, correction-source tracking,
    /// subscription handling and binary message handling; the correction, data-stream and
    /// position-processing interfaces it implements are served by the members below.
    /// </summary>
    [Injectable(InjectAs.Transient)]
    public class HemisphereReceiver : GnssReceiver, ICorrectedReceiver, IGnssDevice, IGnssPositionProcessor, ICaptureDataStreamHost
    {
        /// <summary>
        /// Consecutive poll timeouts that trigger disconnect handling. The poller compares with ==,
        /// so the action happens once, at the fifth timeout in a row; with DisconnectOnJDIFFTimeout
        /// false the count keeps rising past 5 with no further warnings, until a poll returns
        /// normally and resets it.
        /// </summary>
        private const int JDIFFTimeoutCountForDisconnect = 5;

        /// <summary>
        /// Cached JSHOW result that GetValidActiveConfiguration hands back until
        /// ExpireActiveConfiguration marks it expired; it is only replaced by a command that
        /// actually got a response.
        /// </summary>
        private JshowCommand _activeConfiguration;
        /// <summary>
        /// Written only through the ActiveCorrectionSource setter, so CorrectionSourceChange fires
        /// exactly when the value changes.
        /// </summary>
        private CorrectionSourceType _activeCorrectionSource;
        /// <summary>
        /// Detection retry counter: at 0, a failed OnDetectionStart may call itself once more.
        /// OnDetectionCompleted and disabling the data provider reset it to 0.
        /// </summary>
        private int _attempt;
        /// <summary>
        /// True once a JBIN handler command has been issued for binary data seen in unparsed input;
        /// while set, RaiseNmeaParseFailed skips its scan. It is cleared when the data provider is
        /// disabled.
        /// </summary>
        private bool _binaryHandlerRegistered;
        /// <summary>
        /// Linked token source for the polling task; it is created with _correctionTask and cleared
        /// with it, and disposed only after the task has stopped.
        /// </summary>
        private CancellationTokenSource _correctionSourcePollingCancellationTokenSource;
        private Task _correctionTask;
        /// <summary>
        /// Blocks overlapping RetrieveJkShowSubscriptionInfo calls; it is cleared in a finally
        /// block, so a failed retrieval does not block later ones.
        /// </summary>
        private bool _isRetrievingJkShowSubscriptionInfo;
        /// <summary>
        /// Set when a parse-failed chunk ends in "B" or "BI", so that a following chunk starting
        /// with "IN" is taken as the rest of a "BIN" marker split across two reads.
        /// </summary>
        private bool _possibleBinaryDataDetected;
        /// <summary>
        /// Set during the first configuration registration: Auto for DF5r engines, None for all
        /// others.
        /// </summary>
        private CorrectionOption _preferredCorrection;
        private CorrectionSourceType _requestedCorrectionSource;
        /// <summary>
        /// Null until the SBAS mode has been read or set; SbasCorrectionMode reports null as
        /// SBAS.None.
        /// </summary>
        private SBAS? _sbasCorrectionMode;
        /// <summary>
        /// When true, the first subscription fetch skips the near-expiration notice. Every
        /// subscription query that completes without throwing sets it back to false.
        /// </summary>
        public bool ForceActiveSubscriptionRefresh;
        /// <summary>
        /// Explicit override for PortToConfigure; null means fall back to ConnectedPort.
        /// </summary>
        private Port? _portToConfigure;

        /// <summary>
        /// Replaced by the GeodeReceiverName resource once the info query reports any engine other
        /// than Unknown.
        /// </summary>
        private string _receiverName = "Hemisphere";
        /// <summary>
        /// Filled from the MODEL config query, which runs only for DF5r engines; it keeps its
        /// placeholder text otherwise or when that query fails.
        /// </summary>
        public string GeodeModel { get; set; } = "NotRetreived";

        /// <summary>
        /// Hooks NTRIP state changes, JASC D1 activation requests and this instance's own
        /// CorrectionSourceChange event. SharedDispose removes all three hooks.
        /// </summary>
        public HemisphereReceiver(ILoggerFactory loggerFactory, ISocketProvider socketProvider) : base(loggerFactory, null, socketProvider)
        {
            NtripController.StateChanged += OnNtripControllerStateChanged;

            // The target update rate starts at One.
            TargetUpdateRate = ReceiverUpdateRates.One;
            DetectionTimeout = 1000;
            JascD1CommandActivationEvent += OnJascD1CommandActivationEvent;
            CorrectionSourceChange += OnCorrectionSourceChange;
        }

        /// <summary>
        /// Set by the first subscription query that completes. Later calls send the query again
        /// into this same object rather than replacing it.
        /// </summary>
        public JkShowCommand ActiveSubscription { get; private set; }

        public CaptureDataStream CaptureDataStream { get; set; }

        /// <summary>
        /// Assigned at most once, from the first JSHOW reply that carried a response (the ??= in
        /// GetValidActiveConfiguration).
        /// </summary>
        public Port? ConnectedPort { get; private set; }

        public CorrectionSourceType DifferentialCorrectionMode => ActiveCorrectionSource;

        public bool DisconnectOnJDIFFTimeout { get; set; }

        public int GeodeSerialNumber { get; set; }

        public JtCommand? InfoCommand { get; set; }

        /// <summary>
        /// True when no port is known yet or when the configured port equals the connected one; for
        /// example, connected on PORTB with the override set to PORTA gives false.
        /// </summary>
        public bool IsConfiguringConnectedPort => ConnectedPort == null || PortToConfigure == ConnectedPort;

        public bool IsPollingCorrectionSource { get; private set; }

        public DateTime? LastCorrectionMatchTimeStamp { get; set; }

        /// <summary>
        /// Resolution order: the explicit override, then ConnectedPort, then PORTA as a last
        /// resort. The fallback logs a warning on every read while neither port is known.
        /// </summary>
        public Port PortToConfigure
        {
            get
            {
                Port? port = _portToConfigure ?? ConnectedPort;
                if (!port.HasValue)
                {
                    port = Port.PORTA;
                    Logger.LogWarning("Port to configure not specified, defaulting to bluetooth port");
                }

                return port.Value;
            }
            set
            {
                _portToConfigure = value;
            }
        }

        public ReceiverInfoCommand ReceiverInfo { get; private set; }

        public override string ReceiverModel
        {
            get { return GeodeModel; }
        }

        public override string ReceiverName
        {
            get { return _receiverName; }
        }

        /// <summary>
        /// A serial number of 0 means none was parsed, so an empty string is returned instead of
        /// "0".
        /// </summary>
        public override string ReceiverSerialNumber
        {
            get
            {
                if(GeodeSerialNumber == 0)
                {
                    return string.Empty;
                }
                return GeodeSerialNumber.ToString();
            }
        }

        public SBAS SbasCorrectionMode => _sbasCorrectionMode ?? SBAS.None;

        public ReceiverUpdateRates TargetUpdateRate { get; protected internal set; }

        /// <summary>
        /// Fires CorrectionSourceChange only on a real change. That event is also exposed as
        /// ActiveCorrectionSourceChanged, and its handlers include OnCorrectionSourceChange, which
        /// may send Atlas limit commands.
        /// </summary>
        public CorrectionSourceType ActiveCorrectionSource
        {
            get => _activeCorrectionSource;
            set
            {
                if (_activeCorrectionSource != value)
                {
                    _activeCorrectionSource = value;

                    CorrectionSourceChange?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Always raises RequestedCorrectionSourceChanged on a change. It also raises
        /// CorrectionSourceChange when moving into or out of NTRIP_CONNECTING or NTRIP: None to
        /// NTRIP fires both events, NTRIP to SBAS fires both, and SBAS to ATLAS fires only the
        /// requested-source event.
        /// </summary>
        public CorrectionSourceType RequestedCorrectionSource
        {
            get => _requestedCorrectionSource;
            private set
            {
                if (_requestedCorrectionSource != value)
                {
                    // Reads the old value before it is overwritten, so that leaving an NTRIP state
                    // is also reported as a source change.
                    bool fireSourceChange = _requestedCorrectionSource == CorrectionSourceType.NTRIP_CONNECTING || _requestedCorrectionSource == CorrectionSourceType.NTRIP;
                    _requestedCorrectionSource = value;

                    RequestedCorrectionSourceChanged?.Invoke(this, EventArgs.Empty);

                    if (value == CorrectionSourceType.NTRIP_CONNECTING || value == CorrectionSourceType.NTRIP || fireSourceChange)
                    {
                        CorrectionSourceChange?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }
        
        
        /// <summary>
        /// Raises PreferredCorrectionChanged only when the value changes; it is set only from
        /// RegisterConfigurations.
        /// </summary>
        public CorrectionOption PreferredCorrection
        {
            get { return _preferredCorrection; }
            private set
            {
                if (_preferredCorrection == value) { return; }

                _preferredCorrection = value;

                PreferredCorrectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Forwards to CorrectionSourceChange, so both event names share one handler list. The
        /// RequestedCorrectionSource setter raises it as well.
        /// </summary>
        public event EventHandler ActiveCorrectionSourceChanged
        {
            add => CorrectionSourceChange += value;
            remove => CorrectionSourceChange -= value;
        }
        
        public event EventHandler RequestedCorrectionSourceChanged;

        public event EventHandler PreferredCorrectionChanged;

        /// <summary>
        /// Maps the raw nav mode to HemisphereNavMode. Values above 255 give NoFix; a byte with bit
        /// 7 set gives Manual whatever the low bits; 1 to 6 map in order from 2D without
        /// differential up to RTK fixed; 0 and 8 to 127 give NoFix. For example, 0x84 gives Manual
        /// and 4 gives Fix3DDiff.
        /// </summary>
        private static HemisphereNavMode ConvertToNavMode(Binary1Message msg)
        {
            if (msg.NavMode > byte.MaxValue)
            {
                return HemisphereNavMode.NoFix;
            }

            HemisphereNavMode navMode;

            // navType appears to be signed in documentation, but unsigned in the field
            byte navType = Convert.ToByte(msg.NavMode); 
            if (navType.IsBitSet(7))
            {
                navMode = HemisphereNavMode.Manual;
            }
            else
            {
                switch (navType)
                {
                    case 1:
                        navMode = HemisphereNavMode.Fix2DNoDiff;
                        break;
                    case 2:
                        navMode = HemisphereNavMode.Fix3DNoDiff;
                        break;
                    case 3:
                        navMode = HemisphereNavMode.Fix2DDiff;
                        break;
                    case 4:
                        navMode = HemisphereNavMode.Fix3DDiff;
                        break;
                    case 5:
                        navMode = HemisphereNavMode.RtkFloat;
                        break;
                    case 6:
                        navMode = HemisphereNavMode.RtkFixed;
                        break;
                    default:
                        navMode = HemisphereNavMode.NoFix;
                        break;
                }
            }

            return navMode;
        }

        /// <summary>
        /// Sends JDIFF with the source name and SAVE (an SBAS argument produces ",SBAS,SAVE") and
        /// takes ActiveCorrectionSource from the parsed reply. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        public async Task ConfigureDifferentialCorrectionMode(CorrectionSourceType correctionSourceType)
        {
            try
            {
                var jdiff = new JDiffCommand($",{correctionSourceType},SAVE", LoggerFactory.CreateLogger<JDiffCommand>());
                await SendCommand(jdiff).ConfigureAwait(false);
                ActiveCorrectionSource = jdiff.ActiveCorrectionSource;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to configure differenetial correction mode");
            }
        }

        /// <summary>
        /// Sends JWAASPRN with the requested mode and stores the command's Mode after the send.
        /// SbasCorrectionModeChanged is raised only when the send did not throw.
        /// </summary>
        public async Task ConfigureSbasCorrectionMode(SBAS correctionMode)
        {
            JWaasPrnCommand prnSet = new JWaasPrnCommand(LoggerFactory.CreateLogger<JWaasPrnCommand>())
            {
                Mode = correctionMode
            };

            try
            {
                await SendCommand(prnSet).ConfigureAwait(false);
                _sbasCorrectionMode = prnSet.Mode;
                SbasCorrectionModeChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to configure SBAS correction mode");
            }
        }

        public event EventHandler CorrectionSourceChange;

        /// <summary>
        /// Disables the receiver
        /// </summary>
        public override Task Disable()
        {
            return DisableInternal(true);
        }

        /// <summary>
        /// Disables correction source retrieval
        /// </summary>
        public async Task DisableCorrectionSourcePolling()
        {
            var correctionTask = _correctionTask;
            var cts = _correctionSourcePollingCancellationTokenSource;

            _correctionTask = null;
            _correctionSourcePollingCancellationTokenSource = null;

            if (correctionTask == null) { return; }

            try
            {
                if (cts != null)
                {
                    Logger.LogInformation("Stopping correction source poller");
                    await cts.CancelAsync();
                }

                // Cancellation ends the wait quietly; any other failure, including the wait being
                // cut short, is logged, and the finally block still runs.
                await correctionTask.WithTimeout(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to stop correction source poller");
            }
            finally
            {
                Logger.LogDebug("Correction source polling has been disabled");

                // dispose of the token source once the polling task is completely stopped
                cts?.Dispose();

                // Cleared here too, because a task that never ran its body would never reach its
                // own finally block.
                IsPollingCorrectionSource = false;
            }
        }

        public event EventHandler DisconnectedForJDIFFTimeout;

        /// <summary>
        /// Initialize runs on every Enable, in addition to the run from OnDetectionCompleted after
        /// a successful detection.
        /// </summary>
        public override async Task Enable(CancellationToken cancellationToken = default(CancellationToken))
        {
            await base.Enable(cancellationToken).ConfigureAwait(false);
            await Initialize(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Enables polling to get correction source updates
        /// </summary>
        public async Task EnableCorrectionSourcePolling(CancellationToken token = default(CancellationToken))
        {
            // make sure any previous correction task is shutdown
            await DisableCorrectionSourcePolling();

            // Returns without starting anything if the caller has already cancelled, because the
            // earlier disable has already cleared the old poller.
            if (token.IsCancellationRequested)
            {
                Logger.LogWarning("Cancelling correction polling");
                return;
            }

            // The linked source ends polling when either the caller's token is cancelled or
            // DisableCorrectionSourcePolling cancels it.
            _correctionSourcePollingCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);

            var cancellationToken = _correctionSourcePollingCancellationTokenSource.Token;
            _correctionTask = Task.Run(async () =>
            {
                try
                {
                    IsPollingCorrectionSource = true;
                    Logger.LogInformation("Starting JDIFF correction source polling");

                    int timeoutCount = 0;
                    bool timeout = false;

                    // Each pass runs one UpdateCorrectionSource. Timeouts and cancellations add to
                    // the timeout count; any other exception, or a normal return (a deferred poll
                    // included), resets the count to 0.
                    do
                    {
                        timeout = false;

                        try
                        {
                            await UpdateCorrectionSource(cancellationToken);
                        }
                        catch (TimeoutException)
                        {
                            timeout = true;
                            Logger.LogDebug("Timeout waiting for polled JDIFF response");
                        }
                        catch (OperationCanceledException)
                        {
                            timeout = true;
                            Logger.LogDebug("Failed to send polled JDIFF command");
                        }
                        catch (Exception ex) when (ex.InnerException is TimeoutException)
                        {
                            timeout = true;
                            Logger.LogDebug("Timeout waiting for polled JDIFF response");
                        }
                        catch (Exception ex)
                        {
                            // don't let an error stop us form trying again
                            Logger.LogInformation(ex, "Failed to poll correction source");
                        }

                        if (timeout)
                        {
                            timeoutCount++;
                            // Reached only at exactly five consecutive timeouts.
                            if (timeoutCount == JDIFFTimeoutCountForDisconnect)
                            {
                                if (DisconnectOnJDIFFTimeout)
                                {
                                    Logger.LogWarning("Disconnecting due to JDIFF command timeouts.");
                                    
                                    DisconnectedForJDIFFTimeout?.Invoke(this, EventArgs.Empty);
                                    try
                                    {
                                        // Passes false because this code runs inside the polling
                                        // task: DisableCorrectionSourcePolling would wait on this
                                        // same task. The break then ends the loop without a
                                        // cancellation.
                                        await DisableInternal(false);
                                    }
                                    catch(TimeoutException ex)
                                    {
                                        Logger.LogDebug(ex, "Timeout waiting for polled JDIFF response");
                                    }
                                    break;
                                }
                                else
                                {
                                    Logger.LogWarning("Consecutive JDIFF command timeouts.");
                                }
                            }
                        }
                        else
                        {
                            // A successful or deferred poll ends the run of consecutive timeouts.
                            timeoutCount = 0;
                        }

                        // delay between correction lookups but don't wait if the user has cancelled
                        try
                        {
                            // Two seconds between polls. A cancellation during the delay is
                            // swallowed here, and the loop condition then ends the loop.
                            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    while (!cancellationToken.IsCancellationRequested);

                    Logger.LogInformation("Exited JDIFF correction poller");
                }
                finally
                {
                    IsPollingCorrectionSource = false;
                }
            }, cancellationToken);

            // make sure the poller started, otherwise shut it down again
            try
            {
                // Gives the task two seconds to set IsPollingCorrectionSource. A false result, or
                // the timeout or cancellation surfacing as an exception, tears the poller down
                // again.
                using var startTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var startCancellation = CancellationTokenSource.CreateLinkedTokenSource(startTimeout.Token, cancellationToken);

                if (!await AsyncSpinWait.SpinUntil(() => IsPollingCorrectionSource, startCancellation.Token))
                {
                    await DisableCorrectionSourcePolling();
                }
            }
            catch (Exception)
            {
                await DisableCorrectionSourcePolling();
            }
        }

        /// <summary>
        /// Ensures that the Atlas limit is up-to-speed with the current subscriptions
        /// </summary>
        public async Task EnsureProperAtlasLimitConfigured(JkShowCommand activeSubscription)
        {
            if (!activeSubscription.IsAtlasSubscriptionActive) { return; }

            // Short pauses before the read and before the write space out the commands sent to the
            // receiver.
            await Task.Delay(100);

            var current = new JAtlasLimitCommand("", LoggerFactory.CreateLogger<JAtlasLimitCommand>())
            {
                FailSilently = true,
            };

            try
            {
                await SendCommand(current).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Without a readable current limit, nothing is changed.
                Logger.LogDebug(ex, "{0}: Get Atlas Limit failed", nameof(EnsureProperAtlasLimitConfigured));
                return;
            }

            Logger.LogDebug("{0}: checking if any change is needed - Option: {1}, Threshold: {2}", nameof(EnsureProperAtlasLimitConfigured), current.Option, current.Threshold);

            // check for any needed adjustments
            JAtlasLimitCommand command = null;

            if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasH10)
                && activeSubscription.SubscriptionsExpirationDate > DateTime.Now)
            {
                Logger.LogDebug("{0}: Entered Atlas H10", nameof(EnsureProperAtlasLimitConfigured));
                if (current.IsUpdateNeeded("HORI", "0.150")) 
                {
                    command = new JAtlasLimitCommand(",HORI,0.150,SAVE", LoggerFactory.CreateLogger<JAtlasLimitCommand>());
                }
            }
            else if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasH30)
                && activeSubscription.SubscriptionsExpirationDate > DateTime.Now)
            {
                Logger.LogDebug("{0}: Entered Atlas H30", nameof(EnsureProperAtlasLimitConfigured));
                if (current.IsUpdateNeeded("HORI", "0.400"))
                {
                    command = new JAtlasLimitCommand(",HORI,0.400,SAVE", LoggerFactory.CreateLogger<JAtlasLimitCommand>());
                }
            }
            else if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasBasic))
            {
                if (current.IsUpdateNeeded("HORI", "0.500"))
                {
                    command = new JAtlasLimitCommand(",HORI,0.500,SAVE", LoggerFactory.CreateLogger<JAtlasLimitCommand>());
                }
            }

            if (command != null)
            {
                await Task.Delay(100);

                Logger.LogDebug("{0}: Sending command {1}", nameof(EnsureProperAtlasLimitConfigured), command.AsciiCommand);
                try
                {
                    await SendCommand(command).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(ex, "{0}: Command failed:", nameof(EnsureProperAtlasLimitConfigured));
                }
            }
        }

        /// <summary>
        /// Invalidates the receiver's active configuration so it is refreshed the next time it is needed
        /// </summary>
        public void ExpireActiveConfiguration()
        {
            // Marks the cached JSHOW result as expired so that the next
            // GetValidActiveConfiguration sends a fresh query.
            if(_activeConfiguration != null)
            {
                _activeConfiguration.Expired = true;
            }
        }

        public event EventHandler<GenerateActivationRequestArgs> GenerateActivationRequestClicked;

        /// <summary>
        /// Gets the currently active configuration from the receiver
        /// </summary>
        public async Task<JshowCommand> GetValidActiveConfiguration(bool returnNullIfFailed = false)
        {
            if (_activeConfiguration != null && !_activeConfiguration.Expired)
            {
                return _activeConfiguration;
            }

            var configuration = new JshowCommand(LoggerFactory);

            try
            {
                await SendCommand(configuration).ConfigureAwait(false);
                if (configuration.Response != null) 
                {
                    _activeConfiguration = configuration;
                    // Keeps the first known connected port; later JSHOW replies do not overwrite
                    // it.
                    ConnectedPort ??= configuration.ConnectedPort;
                }
                else if (returnNullIfFailed)
                {
                    return null;
                }      
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to invalidate JSHOW command to refresh configurations");
                if(returnNullIfFailed)
                {
                    return null;
                }
            }

            return configuration;
        }

        /// <summary>
        /// Handles the <see cref="Binary1Message"/> magneox NavMode property
        /// </summary>
        public void HandleBinaryPositionData(Binary1Message msg, TimeSpan elapsed, ReadOnlySpan<byte> messageData)
        {
            var navType = ConvertToNavMode(msg);
            if (navType == HemisphereNavMode.NoFix)
            {
                // handle no position being set
                using var processedArgs = GetProcessedDataEventArgs($"BIN1-NO FIX {msg.NavMode:X2}\r\n", messageData);
                RaiseDataProcessed(processedArgs);
                return;
            }

            // parse new position object
            var position = Position ?? new GnssPosition();
            position.Latitude = msg.Latitude;
            position.Longitude = msg.Longitude;
            position.SatellitesInFix = msg.NumberOfSatellites;
            position.SeaLevelAltitude = msg.Height;
            position.PositionSourceType = PositionSourceType.ExternalGnssReceiver;
            position.PositionProviderName = ReceiverName;

            // Heading comes from the east and north velocity vector. The line's angle becomes a
            // bearing as 90 minus the angle, then wraps into range: an angle of 135 gives -45,
            // which becomes 315.
            var velocityLine = new CartesianLine(new Point2D(0, 0), new Point2D(msg.VelocityEast, msg.VelocityNorth));
            
            var azimuth = 90 - velocityLine.AngleInDegrees;
            if (azimuth < 0) { azimuth = 360 + azimuth; }
            if (azimuth > 360) { azimuth -= 360; }
            position.TrueHeading = azimuth;

            // Backdates the receive time by the time elapsed since the message arrived.
            position.ReceiveTime = DateTime.UtcNow.Subtract(elapsed);

            // translate data into position fields
            switch (navType)
            {
                case HemisphereNavMode.Fix2DNoDiff:
                    position.FixType = FixType.TwoDimensional;
                    position.FixQuality = FixQuality.GPS;
                    break;
                case HemisphereNavMode.Fix3DNoDiff:
                    position.FixType = FixType.ThreeDimensional;
                    position.FixQuality = FixQuality.GPS;
                    break;
                case HemisphereNavMode.Fix2DDiff:
                    position.FixType = FixType.TwoDimensional;
                    position.FixQuality = FixQuality.DGPS;
                    break;
                case HemisphereNavMode.Fix3DDiff:
                    position.FixType = FixType.ThreeDimensional;
                    position.FixQuality = FixQuality.DGPS;
                    break;
                case HemisphereNavMode.RtkFloat:
                    position.FixQuality = FixQuality.RTKFloat;
                    position.FixType = FixType.ThreeDimensional;
                    break;
                case HemisphereNavMode.RtkFixed:
                    position.FixType = FixType.ThreeDimensional;
                    position.FixQuality = FixQuality.RTK;
                    break;
            }

            // Process the binary stream
            using var processedDataEventArgs = GetProcessedDataEventArgs($"BIN1-{position.Latitude:N7}, {position.Longitude:N7}\r\n", messageData);

            RaiseDataProcessed(processedDataEventArgs);
            RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(position));
        }

        public event EventHandler JascD1CommandActivationEvent;

        public async Task OnOpenWebViewMessage(IGnssReceiver? arg = null)
        {
            await OpenWebViewMessage.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        /// <summary>
        /// Logs unknown binary messages as "BIN&lt;id&gt;-" followed by the hex bytes with
        /// separators removed; for example, "01-AB" becomes "01AB".
        /// </summary>
        public void OnUnhandledBinaryDataReceived(BinaryMessageHeader header, ReadOnlySpan<byte> data)
        {
            using var processedDataEventArgs = GetProcessedDataEventArgs($"BIN{header.ID}-{BitConverterCompat.ToString(data, 0).Replace("-", string.Empty)}\r\n", data); 
            
            RaiseDataProcessed(processedDataEventArgs);
        }

        public event EventHandler<AsyncEventArgs> OpenWebViewMessage;

        /// <summary>
        /// Raises GenerateActivationRequestClicked synchronously with the caller's arguments.
        /// </summary>
        public void RaiseGenerateActivationRequestClicked(GenerateActivationRequestArgs e)
        {
            GenerateActivationRequestClicked?.Invoke(this, e);
        }

        /// <summary>
        /// Re-sends the query into the existing ActiveSubscription when there is one. Only the
        /// first successful fetch stores the result, may notify about expiry, and may adjust the
        /// Atlas limit. Failures are logged and leave ForceActiveSubscriptionRefresh unchanged.
        /// </summary>
        public async Task RetrieveJkShowSubscriptionInfo()
        {
            if (_isRetrievingJkShowSubscriptionInfo) { return; }

            try
            {
                _isRetrievingJkShowSubscriptionInfo = true;

                Logger.LogDebug("{0}: beginning retrieve", nameof(RetrieveJkShowSubscriptionInfo));

                var jkShow = ActiveSubscription ?? new JkShowCommand(LoggerFactory.CreateLogger<JkShowCommand>());
                await SendCommand(jkShow).ConfigureAwait(false);
                if (ActiveSubscription == null)
                {
                    ActiveSubscription = jkShow;
                    if(!ForceActiveSubscriptionRefresh)
                    {
                        ActiveSubscription.NotifyUserIfNearExpiration();
                    }

                    if (ActiveSubscription.IsAtlasSubscriptionActive)
                    {
                        // do this to make it more likely the atlas limit is fixed for the current subscription
                        // because the differential mode can't be re-negotiated until atlas status and limit are read back from the receiver
                        await EnsureProperAtlasLimitConfigured(ActiveSubscription).ConfigureAwait(false);
                    }
                }

                ForceActiveSubscriptionRefresh = false;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get subscription info");
            }
            finally
            {
                _isRetrievingJkShowSubscriptionInfo = false;
            }
        }

        /// <summary>
        /// Same reuse pattern as the subscription fetch: the first successful reply is stored and
        /// later calls refresh that object in place. OnCommandCompleted can also replace it.
        /// </summary>
        public async Task RetrieveReceiverInfo()
        {
            var info = ReceiverInfo ?? new ReceiverInfoCommand(LoggerFactory.CreateLogger<ReceiverInfoCommand>());
            try
            {
                await SendCommand(info).ConfigureAwait(false);
                if (ReceiverInfo == null)
                {
                    ReceiverInfo = info;
                }
            }
            catch(Exception ex)
            {
                Logger.LogWarning(ex, "Failed to get receiver info");
            }
        }

        /// <summary>
        /// Saves base settings first, then sends JSAVE only when at least one save-style command
        /// has been sent; a failed JSAVE is logged at debug level.
        /// </summary>
        public override async Task Save(ISettingStore storage)
        {
            // save the receiver settings (all the sets that have been sent)
            await base.Save(storage).ConfigureAwait(false);

            if (SaveCommandsSent > 0)
            {
                try
                {
                    var cmd = new JSaveCommand(LoggerFactory.CreateLogger<JSaveCommand>());
                    await SendCommand(cmd);
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(ex, "Failed to save settings on hemisphere receiver");
                }
            }
            else
            {
                Logger.LogInformation("Save called on hemisphere but no commands were sent so JSave command will not be sent.");
            }
        }

        public event EventHandler SbasCorrectionModeChanged;

        /// <summary>
        /// Sends a JFREQ command that puts the receiver into AUTO mode for frequency selection.
        /// Only if successful for L-band activation, e.g. if L-band option is not active then this command will
        /// always fail.
        /// </summary>
        public async Task SendAutoJFreqCommand(bool tryagain = false)
        {
            var jfreqCommand = new JFreqCommand(LoggerFactory.CreateLogger<JFreqCommand>());
            try
            {
                await SendCommand(jfreqCommand).ConfigureAwait(false);
            }
            catch (Exception)
            {
                if (tryagain)
                {
                    await SendAutoJFreqCommand(false).ConfigureAwait(false);
                    return;
                }
            }

            if (jfreqCommand.AutoEnabled) //receiver is already in auto mode, nothing more to do
            {
                Logger.LogDebug("JFREQ reports AUTO frequency currently activated");
                return;
            }

            //receiver is not in auto mode, so set it
            var jfreqArg = new JFreqCommand(",0", LoggerFactory.CreateLogger<JFreqCommand>())
            {
                FailSilently = true,
                Timeout = new TimeSpan(0, 0, 0, 5),
            };

            //note: no exceptions means success; however, there may be one as a result of L-Band having not been activated
            try
            {
                await SendCommand(jfreqArg).ConfigureAwait(false);
                Logger.LogDebug("JFREQ,0 command successfully completed, AUTO frequency now active");
            }
            catch (Exception)
            {
                if (tryagain)
                {
                    await SendAutoJFreqCommand(false).ConfigureAwait(false);
                }
                return;
            }
        }

        /// <summary>
        /// Normalizes the line ending before sending: "JI" and "JI\n" both become "JI\r\n", and
        /// text already ending in "\r\n" is sent unchanged.
        /// </summary>
        public override async Task SendCommand(string command)
        {
            if (!command.EndsWith("\r\n"))
            {
                command = command.TrimEnd('\n') + "\r\n";
            }
            await base.SendCommand(command).ConfigureAwait(false);
        }

        public async Task SendDisableAtlasDiagnosticOutput()
        {
            // JASC D1 at rate Zero, the opposite of SendEnableAtlasDiagnosticOutput, which uses
            // rate One.
            var jasCommand = new JascCommand("D1", ReceiverUpdateRates.Zero, LoggerFactory.CreateLogger<JascCommand>());
            await SendCommand(jasCommand).ConfigureAwait(false);
        }

        /// <summary>
        /// Needs ActiveSubscription to be set, because it is read straight away. With Atlas active,
        /// the order is: include Atlas sources with JDIFFX, set JFREQ to auto (with one retry),
        /// select LBAND with SAVE, then enable D1 output, with 100 ms pauses in between. Command
        /// exceptions propagate to the caller.
        /// </summary>
        public async Task SendEnableAtlasCommands()
        {
            if (ActiveSubscription.IsAtlasSubscriptionActive)
            {
                // Include Atlas and LBAND because Atlas is never selected (when available) by differential mode selection
                // LBAND gets the JFREQ selection ready for Atlas as well
                var jdiff = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, JDiffXCommand.AtlasSources, LoggerFactory.CreateLogger<JDiffXCommand>());
                await SendCommand(jdiff).ConfigureAwait(false);

                await Task.Delay(100).ConfigureAwait(false);

                // Using automatic is safe and easy here because even though the JFREQ command is LBAND's 
                // the command doesn't seem to leak and impact Atlas, the Atlas subscription will always win in that situation.
                await SendAutoJFreqCommand(true).ConfigureAwait(false);

                await Task.Delay(100).ConfigureAwait(false);

                var jdiff2 = new JDiffCommand(",LBAND,SAVE", LoggerFactory.CreateLogger<JDiffCommand>());
                await SendCommand(jdiff2).ConfigureAwait(false);

                await Task.Delay(100).ConfigureAwait(false);

                await SendEnableAtlasDiagnosticOutput().ConfigureAwait(false);
            }
            else
            {
                await SendDisableAtlasDiagnosticOutput().ConfigureAwait(false);
            }
        }

        public async Task SendEnableAtlasDiagnosticOutput()
        {
            JascCommand jasCommand = new JascCommand("D1", ReceiverUpdateRates.One, LoggerFactory.CreateLogger<JascCommand>());
            
            await SendCommand(jasCommand).ConfigureAwait(false);
        }

        /// <summary>
        /// The handler runs as async void, so this returns before the Atlas commands have been
        /// sent.
        /// </summary>
        public void SendJascD1CommandActivationEvent()
        {
            JascD1CommandActivationEvent?.Invoke(this, EventArgs.Empty);
        }

        public void TogglePointCaptureVisibility()
        {
            TogglePointCaptureVisibilityEvent?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler TogglePointCaptureVisibilityEvent;

        
        /// <summary>
        /// Sends JBAUD at the new rate while the link is still at the old rate, then disables
        /// (which stops polling), detaches the data provider, waits 200 ms and reports the new rate
        /// as an int.
        /// </summary>
        public async Task UpdateBaudRate(BaudRate newRate)
        {
            await SendCommand(new JBaudCommand(LoggerFactory.CreateLogger<JBaudCommand>()).AtRate(newRate)).ConfigureAwait(false);
            await Disable().ConfigureAwait(false);
            if (DataProvider != null)
            {
                UnsubscribeDataProvider(DataProvider);
            }
            // give the port some time to close/disconnect
            await Task.Delay(200).ConfigureAwait(false);
            RaiseBaudRateChanged((int)newRate);
        }

        /// <summary>
        /// PORTB gets a baud rate configuration if it lacks one; PORTA and PORTU have any existing
        /// one removed; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public void UpdateConfigurations(Port portToUse)
        {
            switch (portToUse)
            {
                case Port.PORTA:
                    EnsureBaudRateConfigurationRemoved();
                    break;
                case Port.PORTB:
                    if (!HasConfiguration(HemisphereConfigurations.BaudRate))
                    {
                        this.Register(new BuadRateConfiguration(LoggerFactory));
                    }
                    break;
                case Port.PORTU:
                    EnsureBaudRateConfigurationRemoved();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(portToUse), portToUse, null);
            }
        }

        /// <summary>
        /// Skips the poll when any pending command other than JBIN0 or JI is waiting for a reply,
        /// pausing 250 ms instead. That skip returns normally, so the poller does not count it as a
        /// timeout.
        /// </summary>
        public async Task UpdateCorrectionSource(CancellationToken cancellationToken = default(CancellationToken))
        {
            var jdiff = new JDiffCommand(LoggerFactory.CreateLogger<JDiffCommand>())
            {
                FailSilently = true
            };

            // dont try to use JDIFF if the user is in the middle of a command other than a receiver status command
            var allowedCommands = new[] { "JBIN0", "JI" };
            bool deferPolling = CommandList.FindMatchingHandlers(t => !allowedCommands.Contains(t.CommandId)).Any();

            if (deferPolling)
            {
                try { await Task.Delay(250, cancellationToken).ConfigureAwait(false); } catch (OperationCanceledException) { }
                return;
            }

            var queryResult = await SendCommand(jdiff).ConfigureAwait(false);

            // Starts from the receiver's reported values; the NTRIP state below may override the
            // requested one.
            var requested = jdiff.RequestedCorrectionSource;
            var actual = jdiff.ActiveCorrectionSource;

            // correct requested source if connected to ntrip
            if (NtripController?.State == NtripState.Connecting)
            {
                requested = CorrectionSourceType.NTRIP_CONNECTING;
            }
            else if (NtripController?.State == NtripState.CorrectionsApplied)
            {
                requested = CorrectionSourceType.NTRIP;
            }

            // Must run before the properties are assigned, because it compares their old values
            // with the new ones.
            EvaluateCorrectionSourceUpdate(actual, requested);

            ActiveCorrectionSource = actual;
            RequestedCorrectionSource = requested;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposing) { return; }

            InternalDispose();
        }

        protected override async ValueTask DisposeAsync(bool disposing)
        {
            await base.DisposeAsync(disposing);

            if(!disposing) { return; }

            await InternalDisposeAsync();
        }

        /// <summary>
        /// Extra command timeout, applied only to serial providers. An NTRIP connection gives 10 s
        /// whatever the baud rate. A baud rate of 0 or less gives 500 ms. At up to 4800 baud,
        /// detection gives 12 s once more than one unit of detection data has arrived and 4 s
        /// otherwise, and normal use gives 25 s. At up to 9600 baud the values are 6 s, 2.5 s and
        /// 10 s. Faster serial links and non-serial providers get zero.
        /// </summary>
        protected override TimeSpan GetTimeoutOffset()
        {
            if (DataProvider is ISerialGnssDataProvider serialProvider)
            {
                if (NtripController != null && NtripController.Connected)
                {
                    return TimeSpan.FromSeconds(10);
                }

                if (serialProvider.BaudRate <= 0)
                {
                    // no port detection or disconnect timeout for non-serial connections
                    return TimeSpan.FromMilliseconds(500);
                }
                else if (serialProvider.BaudRate <= 4800)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            // short delay for timeouts when data is actively coming in
                            return TimeSpan.FromSeconds(12);
                        }
                        // slower delay when there wasn't data during the first detection test
                        return TimeSpan.FromSeconds(4);
                    }
                    // bigger timeout and also allow for occasional delays in communication
                    return TimeSpan.FromSeconds(25);
                }
                else if (serialProvider.BaudRate <= 9600)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(6);
                        }
                        return TimeSpan.FromSeconds(2.5);
                    }
                    return TimeSpan.FromSeconds(10);
                }
            }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Order matters: the info query, then model and serial for DF5r, then configuration
        /// registration (which reads InfoCommand.GpsEngine), then the subscription, receiver info
        /// and SBAS queries, the BDSOFFSET setting, and finally polling. A failing info query
        /// throws before anything else runs.
        /// </summary>
        protected async Task Initialize(CancellationToken token = default(CancellationToken))
        {
            Logger.LogInformation("Retrieving Hemisphere configuration");

            token.ThrowIfCancellationRequested();

            // Detection usually fills InfoCommand already; it is queried here only when Enable
            // runs without a prior detection.
            if (InfoCommand == null)
            {
                // receiver info
                await GetReceiverInfo().ConfigureAwait(false);
            }

            if (InfoCommand?.GpsEngine == GpsEngine.DF5r)
            {
                // geode model
                await RetrieveModel().ConfigureAwait(false);

                // serial number
                await RetrieveSerial().ConfigureAwait(false);
            }

            await RegisterConfigurations().ConfigureAwait(false);

            // sign up for corrections this way because otherwise calling this as a part of the
            // detection process will time-out unless we explicitly handle the GSV/JDIFF messages while detecting
            token.ThrowIfCancellationRequested();
            await RetrieveJkShowSubscriptionInfo().ConfigureAwait(false);
            await RetrieveReceiverInfo().ConfigureAwait(false);

            // sbas mode
            await RetrieveSbasCorrectionMode().ConfigureAwait(false);

            // Sent with FailSilently, and its outcome is not checked before polling starts.
            var cmd = new JNmeaCommand(",BDSOFFSET,200", LoggerFactory.CreateLogger<JNmeaCommand>())
            {
                FailSilently = true
            };
            await this.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);

            //Enable correction source polling
            await EnableCorrectionSourcePolling(token);
        }

        /// <summary>
        /// Every completed command with ID "JI" replaces ReceiverInfo, on the assumption that it is
        /// a ReceiverInfoCommand; the cast throws InvalidCastException otherwise.
        /// </summary>
        protected override void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs args, DeviceCommandResult result)
        {
            base.OnCommandCompleted(command, args, result);

            if(command.CommandId == "JI")
            {
                this.ReceiverInfo = (ReceiverInfoCommand)command;
                return;
            }
        }

        protected override void OnDataProviderChanged(IGnssDataProvider previous, IGnssDataProvider value)
        {
            base.OnDataProviderChanged(previous, value);

            // Passes the new data provider on to the NTRIP controller.
            InvalidateNtripDataProvider();
        }

        /// <summary>
        /// On disable, resets binary detection and the detection counter so the next connection
        /// starts fresh. Polling is stopped on a background task because this override is
        /// synchronous; the try block only covers starting that task.
        /// </summary>
        protected override void OnDataProviderEnabledChange(bool enabled)
        {
            base.OnDataProviderEnabledChange(enabled);

            if (!enabled)
            {
                // wait for dynamic binary messages no longer seen for disconnect detection
                _possibleBinaryDataDetected = false;
                _binaryHandlerRegistered = false;

                _attempt = 0;

                if(IsPollingCorrectionSource)
                {
                    try
                    {
                        Task.Run(DisableCorrectionSourcePolling).SafeFireAndForget();
                    }
                    catch(Exception ex) 
                    {
                        Logger.LogDebug(ex, "Failed to stop correction source polling task");
                    }                    
                }
            }
        }

        /// <summary>
        /// Runs Initialize only when detection succeeded, and lets its exceptions propagate; the
        /// retry counter is reset either way.
        /// </summary>
        protected override async Task<bool> OnDetectionCompleted()
        {
            if (DetectionSuccessful)
            {
                Logger.LogInformation("Hemisphere receiver detected.");
                await Initialize();
            }

            _attempt = 0;

            return DetectionSuccessful;
        }

        /// <summary>
        /// Success is any info reply that does not throw. A first failure retries once by
        /// recursion, except when a serial provider has received no data and has a nonzero timeout
        /// offset, or when the detection hint starts with "Spire". A second failure ends silently
        /// because _attempt is already 1.
        /// </summary>
        protected override async Task OnDetectionStart(IGnssDataProvider dataProvider)
        {
            try
            {
                await GetReceiverInfo().ConfigureAwait(false);
                DetectionSuccessful = true;
                Logger.LogInformation("Detected hemisphere receiver: {0}:{1}", InfoCommand.GpsEngine, InfoCommand.GpsMode);
                SignalDetectionResponseReceived();
            }
            catch (Exception)
            {
                if (_attempt == 0)
                {
                    _attempt++;

                    // probably not bluetooth
                    if (dataProvider is ISerialGnssDataProvider && TotalDetectionDataReceived == 0 &&
                          GetTimeoutOffset() > TimeSpan.Zero)
                    {
                        Logger.LogWarning("No data was received on the serial port so a 2nd attempt will be skipped to speed up detection");
                        return;
                    }

                    if (DetectionHint?.StartsWith("Spire", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        Logger.LogWarning("Additional detection attempts will be skipped because this appears to be a Spire");
                    }
                    else
                    {
                        Logger.LogWarning("First attempt failed in detecting hemisphere data");
                        await OnDetectionStart(dataProvider).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Always returns false, so the base class never processes incoming data at the preview
        /// stage.
        /// </summary>
        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            // do not allow base class to process hemisphere sphere data before initialization
            return false;
        }

        /// <summary>
        /// Stamps the active correction source on positions that have no source of their own;
        /// positions that already have one keep it.
        /// </summary>
        protected override void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs e)
        {
            var position = e?.Position;
            if (position != null && ActiveCorrectionSource != CorrectionSourceType.None)
            {
                // Ensure CorrectionSource property on position used when present
                position.CorrectionSource ??= ActiveCorrectionSource.ToString();
            }

            base.RaiseGnssPositionReceived(e);
        }

        /// <summary>
        /// Until a binary handler is registered, it looks for a "BIN" marker. Raw bytes are decoded
        /// as UTF-8; with no raw bytes, the first NMEA string is used. Text without a marker and no
        /// raw bytes goes straight to the base. On a match it sends JBIN and returns without
        /// calling the base. Otherwise it records whether the text ends with a partial "B" or "BI"
        /// and passes the arguments to the base.
        /// </summary>
        protected override async Task RaiseNmeaParseFailed(NmeaEventArgs args)
        {
            var hasData = !args.RawData.IsEmpty && args.RawData.Length > 0;
            if (!_binaryHandlerRegistered && (hasData || args.NmeaStrings?.Count > 0))
            {
                ReadOnlyMemory<char> binStr = ReadOnlyMemory<char>.Empty;

                if (!hasData)
                {
                    var raw = args.NmeaStrings.FirstOrDefault();
                    if (raw != null)
                    {
                        binStr = raw.AsMemory();
                    }
                }

                // Only the NMEA-string path can set this, since binStr stays empty whenever raw
                // bytes are present.
                bool binaryInNmea = !binStr.IsEmpty && binStr.Span.Contains("BIN".AsSpan(), StringComparison.OrdinalIgnoreCase);
                if (!binaryInNmea)
                {
                    if (!hasData)
                    {
                        await base.RaiseNmeaParseFailed(args).ConfigureAwait(false);
                        return;
                    }

                    var unknownData = Encoding.UTF8.GetString(args.RawData.ToArray(), 0, args.RawData.Length);
                    binStr = unknownData.AsMemory();
                }

                // Quick binary detection
                if (binStr.Span.Contains("BIN".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                        (_possibleBinaryDataDetected && binStr.Span.StartsWith("IN".AsSpan(), StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.LogInformation("Detected binary data, adding binary data handler");
                    _binaryHandlerRegistered = true;

                    var cmd = new JBinCommand(HemisphereBinaryMessages.Handler, ReceiverUpdateRates.Zero, LoggerFactory.CreateLogger<JBinCommand>());

                    try
                    {
                        await this.SendCommand(cmd).ConfigureAwait(false);
                    }
                    catch(Exception ex)
                    {
                        Logger.LogError(ex, "Failed to enable binary handler");
                    }
                    finally
                    {
                        // Runs even when the JBIN send failed: the trimmed text plus CRLF is
                        // handed to the command's parser.
                        StringBuilder temp = new StringBuilder(binStr.Length + "\r\n".Length);
                        temp.Append(binStr.Span.TrimEnd().ToString());
                        temp.Append("\r\n");
                        cmd.TryParse(new ReceiverReplyArgs(temp.ToString(), TimeSpan.Zero));
                    }
                    return;
                }
                else if (binStr.Span.EndsWith("B".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                        binStr.Span.EndsWith("BI".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    _possibleBinaryDataDetected = true;
                }
                else
                {
                    _possibleBinaryDataDetected = false;
                }
            }

            await base.RaiseNmeaParseFailed(args).ConfigureAwait(false);
        }

        /// <summary>
        /// The poller passes false, because it cannot wait for its own task to finish.
        /// </summary>
        private async Task DisableInternal(bool stopPolling)
        {
            if(stopPolling)
            {
                await DisableCorrectionSourcePolling();
            }
            await base.Disable().ConfigureAwait(false);
        }

        private void EnsureBaudRateConfigurationRemoved()
        {
            // remove the baudrate configuration if present since it not used with Port A
            if (HasConfiguration(HemisphereConfigurations.BaudRate))
            {
                var brConfig = GetConfiguration(HemisphereConfigurations.BaudRate);
                this.RemoveConfiguration(brConfig);
            }
        }

        /// <summary>
        /// Starts a timestamp when NTRIP corrections are applied, or when a mismatch settles with
        /// active equal to requested on ATLAS or SBAS. A later mismatch outside NTRIP clears it and
        /// shows a warning toast only if more than five minutes have passed. For example, a match
        /// at minute 0 and a drop at minute 7 gives a toast; a drop at minute 3 clears the
        /// timestamp quietly.
        /// </summary>
        private void EvaluateCorrectionSourceUpdate(CorrectionSourceType newActive, CorrectionSourceType newRequested)
        {
            if (!LastCorrectionMatchTimeStamp.HasValue && 
                    (NtripController.State == NtripState.CorrectionsApplied ||
                        (ActiveCorrectionSource != RequestedCorrectionSource && 
                            newActive == newRequested && 
                            (newActive == CorrectionSourceType.ATLAS || newActive == CorrectionSourceType.SBAS))))
            {
                LastCorrectionMatchTimeStamp = DateTime.Now;
            }

            // A timestamp set in this call is never cleared in the same call, since each case that
            // sets it rules out this condition.
            if (LastCorrectionMatchTimeStamp.HasValue
                && NtripController.State != NtripState.CorrectionsApplied
                && newActive != newRequested)
            {
                if (LastCorrectionMatchTimeStamp.GetValueOrDefault().AddMinutes(5) < DateTime.Now)
                {
                    NotificationHelper.SendToast(this, new NotificationArgs(
                        string.Format(Gis.Properties.Resources.CorrectionSourceChanged_MessageFormat, ActiveCorrectionSource, newActive),
                        Gis.Properties.Resources.CorrectionSourceChanged_Title,
                        Severity.Warning, NotificationActionGroup.None));
                }

                LastCorrectionMatchTimeStamp = null;
            }
        }

        /// <summary>
        /// The rented buffer may be larger than the data, so the real length is passed along.
        /// Ownership moves to the event arguments, which callers dispose with using.
        /// </summary>
        private GnssProcessedDataEventArgs GetProcessedDataEventArgs(string message, ReadOnlySpan<byte> data)
        {
            IMemoryOwner<byte> copy = MemoryPool<byte>.Shared.Rent(data.Length);
            data.CopyTo(copy.Memory.Span);
            return new GnssProcessedDataEventArgs(message, copy, data.Length);
        }

        /// <summary>
        /// Allows 4000 ms for the reply. An exception leaves InfoCommand unchanged, and any engine
        /// other than Unknown switches the displayed receiver name.
        /// </summary>
        private async Task GetReceiverInfo()
        {
            JtCommand infoCommand = new JtCommand(LoggerFactory.CreateLogger<JtCommand>()) { Timeout = TimeSpan.FromMilliseconds(4000) };
            await SendCommand(infoCommand).ConfigureAwait(false);
            if(infoCommand.GpsEngine != GpsEngine.Unknown)
            {
                _receiverName = Resources.GeodeReceiverName;
            }
            InfoCommand = infoCommand;
        }

        /// <summary>
        /// Synchronous path: cancels the poller and spins for up to two seconds for its flag to
        /// clear before unhooking events.
        /// </summary>
        private void InternalDispose()
        {
            _correctionSourcePollingCancellationTokenSource?.Cancel();
            SpinWait.SpinUntil(() => !IsPollingCorrectionSource, TimeSpan.FromSeconds(2));
            SharedDispose();
        }

        /// <summary>
        /// Asynchronous path: uses the full polling shutdown, including the wait on the task,
        /// before unhooking events.
        /// </summary>
        private async Task InternalDisposeAsync()
        {
#pragma warning disable CA1416 // Validate platform compatibility
            await DisableCorrectionSourcePolling();
#pragma warning restore CA1416 // Validate platform compatibility
            SharedDispose();
        }

        private void InvalidateNtripDataProvider()
        {
            NtripController.UpdateDataProvider(DataProvider);
        }

        /// <summary>
        /// Handles its own event as async void; limit checks run only while Atlas is active and a
        /// subscription is known.
        /// </summary>
        private async void OnCorrectionSourceChange(object sender, EventArgs e)
        {
            if(ActiveCorrectionSource == CorrectionSourceType.ATLAS && ActiveSubscription != null)
            {
                // Ensure atlas limit is up-to-date
                await EnsureProperAtlasLimitConfigured(ActiveSubscription).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs as async void, so the catch below keeps failures in the logs instead of letting
        /// them escape.
        /// </summary>
        private async void OnJascD1CommandActivationEvent(object sender, EventArgs e)
        {
            // we have to wait for the BLE session to change before sending the second NUNAV JASC command as it takes a while
            try
            {
                await SendEnableAtlasCommands();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to send Atlas commands");
            }
        }

        /// <summary>
        /// Acts only while the data provider is enabled, and only for DF5r engines entering the
        /// Connecting state; both commands are sent with silent failure.
        /// </summary>
        private async void OnNtripControllerStateChanged(object sender, EventArgs e)
        {
            // only connected when enabled
            if (!DataProvider.IsEnabled) { return; }

            if (InfoCommand.GpsEngine == GpsEngine.DF5r && NtripController.State == NtripState.Connecting)
            {
                // force differential mode handling to a more "expected" result, especially during detection
                var command = new JPhoenixCommand("RTKFIXMODE,SUREFIX", LoggerFactory.CreateLogger<JPhoenixCommand>());
                await this.SendCommandWithSilentFailure(command).ConfigureAwait(false);

                // force preferred differential override to include ntrip always because it is used sometimes, especially during detection
                var jdiffx = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, JDiffXCommand.NtripSources, LoggerFactory.CreateLogger<JDiffXCommand>());
                await this.SendCommandWithSilentFailure(jdiffx).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Treats an empty configuration set as a first connection and registers groups and entries
        /// only then. The battery entry is registered only if the BAT query succeeds. The baud rate
        /// entry is added unless the link is Bluetooth or JSHOW names PORTU as this port. Reset,
        /// firmware and NTRIP entries are registered only on the first connection.
        /// </summary>
        private async Task RegisterConfigurations()
        {
            bool isFirstConnection = false;

            // Register these configurations the first time instead of every time
            if (Configurations is null || TotalConfigurations == 0)
            {
                isFirstConnection = true;

                // register the advanced group as the first group
                this.RegisterGroup(HemisphereConfigurationGroups.Advanced, Resources.AdvancedConfigGroup);

                this.Register(new NmeaTalkerConfiguration(LoggerFactory));
                this.Register(new NmeaStringsConfiguration(LoggerFactory));
                this.Register(new NmeaPrecisionConfiguration(LoggerFactory), HemisphereConfigurationGroups.Advanced);
                this.Register(new UpdateRateConfiguration(LoggerFactory));
                this.Register(new MaskAngleConfiguration(LoggerFactory), HemisphereConfigurationGroups.Advanced);

                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    PreferredCorrection = CorrectionOption.Auto;

                    this.Register(new CorrectionConfiguration(this, LoggerFactory), HemisphereConfigurationGroups.Advanced);
                }
                else
                {
                    PreferredCorrection = CorrectionOption.None;
                }

                this.Register(new SbasConfiguration(), HemisphereConfigurationGroups.Advanced);

                this.Register(new ModeConfiguration(LoggerFactory), HemisphereConfigurationGroups.Advanced);
                
                // register configurations that we only want on some receivers
                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    this.RegisterGroup(HemisphereConfigurationGroups.Subscriptions, Resources.ManageSubscriptions);
                    this.Register(new HemisphereSubscriptionConfiguration(LoggerFactory), HemisphereConfigurationGroups.Subscriptions);
                    this.Register(new HemisphereSubscriptionApplyCodeConfiguration(LoggerFactory), HemisphereConfigurationGroups.Subscriptions);
                    this.Register(new HemisphereFeatureUpgradeConfiguration(this), HemisphereConfigurationGroups.Subscriptions);
                }

                // try to read battery levels if supported
                var batCmd = new JSI.ConfigCommand(LoggerFactory.CreateLogger<JSI.ConfigCommand>(), "BAT");
                try
                {
                    await SendCommand(batCmd).ConfigureAwait(false);
                    this.Register(new Ublox.SpireBatteryReportConfiguration(LoggerFactory), HemisphereConfigurationGroups.Advanced);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Battery appears to not be supported");
                }
            }
            else
            {
                Logger.LogDebug("Receiver configurations were registered previously");
            }

            // register this only if the port in use is not Bluetooth
            var provider = DataProvider as ISerialGnssDataProvider;
            // Runs even on Bluetooth, so this call also fills ConnectedPort when it is not yet
            // known.
            var activeSub = await GetValidActiveConfiguration().ConfigureAwait(false);
            if (provider != null && provider.IsBluetooth)
            {
                Logger.LogDebug("Not registering baud rate because the connection is via bluetooth");
            }
            else
            {
                if (!HasConfiguration(HemisphereConfigurations.BaudRate) && activeSub?.GetThisPortName() != "PORTU")
                {
                    this.Register(new BuadRateConfiguration(LoggerFactory));
                }
            }

            // register these configurations the first time only because there should only be one of them each
            if(isFirstConnection)
            {
                this.Register(new ResetReceiverConfiguration(LoggerFactory), HemisphereConfigurationGroups.Advanced);
                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    this.Register(new FirmwareUpdateConfiguration(LoggerFactory), HemisphereConfigurationGroups.Advanced);
                }
                this.NtripController.RegisterReceiverConfigurations(this);
            }
        }

        /// <summary>
        /// The MODEL query's value replaces GeodeModel; a failure keeps the previous value and logs
        /// a warning.
        /// </summary>
        private async Task RetrieveModel()
        {
            var command = new JSI.ConfigCommand(LoggerFactory.CreateLogger<JSI.ConfigCommand>(), "MODEL");
            try
            {
                await SendCommand(command);
                this.GeodeModel = command.Value;
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to retrieve geode model");
            }
        }

        /// <summary>
        /// Reads the current SBAS PRN mode and raises the change event only when the read succeeds.
        /// </summary>
        private async Task RetrieveSbasCorrectionMode()
        {
            try
            {
                JWaasPrnCommand prnGet = new JWaasPrnCommand(LoggerFactory.CreateLogger<JWaasPrnCommand>());

                await SendCommand(prnGet).ConfigureAwait(false);
                _sbasCorrectionMode = prnGet.Mode;
                SbasCorrectionModeChanged?.Invoke(this, EventArgs.Empty);
            }
            catch(Exception ex)
            {
                Logger.LogWarning(ex, "Failed to get sbas correction mode");
            }
        }

        /// <summary>
        /// A reply that is not numeric leaves the serial number at its previous value, which is 0
        /// until a serial is parsed, so ReceiverSerialNumber stays empty.
        /// </summary>
        private async Task RetrieveSerial()
        {
            var command = new JSI.ConfigCommand(LoggerFactory.CreateLogger<JSI.ConfigCommand>(), "SERIAL");
            try
            {
                await SendCommand(command);
                if(Int32.TryParse(command.Value, out int temp))
                {
                    this.GeodeSerialNumber = temp;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to retrieve geode serial number");
            }
        }

        /// <summary>
        /// Called by both dispose paths: unhooks the NTRIP handler, disconnects the controller if
        /// it is connected, and removes the two self-subscriptions made in the constructor.
        /// </summary>
        private void SharedDispose()
        {
            if (NtripController != null)
            {
                NtripController.StateChanged -= OnNtripControllerStateChanged;
                if (NtripController.Connected)
                {
                    NtripController.Disconnect();
                }
            }

            JascD1CommandActivationEvent -= OnJascD1CommandActivationEvent;
            CorrectionSourceChange -= OnCorrectionSourceChange;
        }
    }
}
