using AsyncAwaitBestPractices;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Ntrip;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices
{
    /// <summary>
    /// Provides a base implementation for a GNSS receiver, handling NMEA data processing, command execution, and device
    /// configuration management.
    /// </summary>
    /// <remarks>The GnssReceiver class serves as the foundation for concrete GNSS receiver implementations by
    /// managing serial communication, NMEA data parsing, configuration persistence, and error handling. It supports
    /// asynchronous operations for command execution and configuration, and exposes events for monitoring device state
    /// and data. This class is typically extended to support specific receiver models or manufacturers. Ensure proper
    /// disposal to release resources associated with serial communication and background processing.</remarks>
    public abstract class GnssReceiver : IGnssReceiver, INmeaGnssDevice, IGnssDevice, IGnssPositionProcessor, INmeaProcessor, IGgaProvider, IAsyncDisposable, IConfigurationManager, INtripDevice, IDisposable
    {
        #region Fields

        private readonly ConfigurationContainer _configurations;
        private readonly CommandHandlingNmeaProcessor _createdNmeaProcessor;
        private IGnssDataProvider? _dataProvider;
        private TaskCompletionSource<bool>? _detectionDataCompletion;
        private bool _isConnected;

        #endregion

        #region Events

        public event EventHandler<ReceiverCommand>? CommandTimeout;

        /// <inheritdoc />
        public event EventHandler<int>? BaudRateChanged;

        /// <inheritdoc />
        public event EventHandler<GnssProcessedDataEventArgs>? DataProcessed;

        /// <inheritdoc />
        public event EventHandler<GnssDeviceErrorEventArgs>? Error;

        /// <inheritdoc />
        public event EventHandler? IsConnectedChanged;

        /// <inheritdoc />
        public event EventHandler<GnssFixQualityChangedEventArgs>? GnssFixQualityChanged
        {
            add => NmeaProcessor.GnssFixQualityChanged += value;
            remove => NmeaProcessor.GnssFixQualityChanged -= value;
        }

        /// <inheritdoc />
        public event EventHandler<GnssPositionReceivedEventArgs>? GnssPositionReceived;

        /// <inheritdoc />
        public event EventHandler<GnssPositionStatusChangedEventArgs>? GnssPositionStatusChanged
        {
            add => NmeaProcessor.GnssPositionStatusChanged += value;
            remove => NmeaProcessor.GnssPositionStatusChanged -= value;
        }

        /// <inheritdoc />
        public event EventHandler<GnssSatelliteInfoReceivedEventArgs>? GnssSatelliteInfoReceived
        {
            add => NmeaProcessor.GnssSatelliteInfoReceived += value;
            remove => NmeaProcessor.GnssSatelliteInfoReceived -= value;
        }

        /// <inheritdoc />
        public event EventHandler<NmeaGgaStringEventArgs>? GgaReceived
        {
            add => NmeaProcessor.GgaReceived += value;
            remove => NmeaProcessor.GgaReceived -= value;
        }

        /// <inheritdoc />
        public event EventHandler<NmeaEventArgs>? NmeaChecksumFailed
        {
            add => NmeaProcessor.NmeaChecksumFailed += value;
            remove => NmeaProcessor.NmeaChecksumFailed -= value;
        }

        /// <inheritdoc />
        public event EventHandler<NmeaEventArgs>? NmeaParseFailed;

        /// <inheritdoc />
        public event EventHandler<AtlasDiagnosticInfoRecievedEventArgs>? AtlasDiagnosticInfoReceived
        {
            add => NmeaProcessor.AtlasDiagnosticInfoReceived += value;
            remove => NmeaProcessor.AtlasDiagnosticInfoReceived -= value;
        }

        /// <inheritdoc />
        public event EventHandler<BatteryInfoReceivedEventArgs>? BatteryInfoReceived
        {
            add => NmeaProcessor.BatteryInfoReceived += value;
            remove => NmeaProcessor.BatteryInfoReceived -= value;
        }

        /// <inheritdoc />
        public event EventHandler<NmeaEventArgs>? NmeaReceived
        {
            add => NmeaProcessor.NmeaReceived += value;
            remove => NmeaProcessor.NmeaReceived -= value;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Represents a GNSS receiver device that processes NMEA data streams and manages device configuration.
        /// </summary>
        /// <remarks>The GnssReceiver class serves as a base implementation for GNSS devices, handling the
        /// detection, processing, and configuration of NMEA-based data sources. It supports serial communication,
        /// automatic detection of data formats, and persistent storage of device settings. This class is designed to be
        /// extended for specific receiver models or manufacturers by overriding its abstract and virtual members.
        /// Typical usage includes initializing the receiver, setting up
        /// its data provider, and reacting to received GNSS data or device events. The class provides mechanisms for
        /// asynchronous command execution and configuration management.</remarks>
        protected GnssReceiver(ILoggerFactory loggerFactory, INmeaProcessor? nmeaProcessor = null, ISocketProvider? socketProvider = null)
        {
            this.LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this.Logger = this.LoggerFactory.CreateLogger(this.GetType());
            this.CommandList = new ReceiverCommandList(this.LoggerFactory.CreateLogger<ReceiverCommandList>(), this.OnCommandCompleted);
            this.MaxDetectionErrorCount = 4;
            this.DetectionTimeout = 1250;
            _configurations = new ConfigurationContainer(this.LoggerFactory.CreateLogger<ConfigurationContainer>());

            this.NmeaProcessor = nmeaProcessor ?? (_createdNmeaProcessor = new CommandHandlingNmeaProcessor(this.CommandList, this.LoggerFactory.CreateLogger<CommandHandlingNmeaProcessor>()));
            this.NmeaProcessor.Error += OnNmeaProcessorError;
            this.NmeaProcessor.NmeaParseFailed += OnNmeaParseFailed;
            this.NmeaProcessor.GnssPositionReceived += OnNmeaProcessorPositionReceived;
            this.NmeaProcessor.NmeaReceived += OnNmeaDataReceived;

            this.NtripController = new NtripController(this, this.DataProvider, socketProvider, loggerFactory);
            this.NtripController.Disconnected += OnNtripControllerDisconnected;
        }

        #endregion

        #region Properties

        /// <inheritdoc />
        public bool DetectionSuccessful { get; protected set; }

        /// <inheritdoc />
        public int DetectionTimeout { get; set; }

        /// <inheritdoc />
        public bool DisableSendCommand { get; set; }

        /// <summary>
        /// The command queue for device commands.
        /// </summary>
        protected ReceiverCommandList CommandList { get; }

        protected uint DetectionDataReceived { get; private set; }

        protected int ErrorCount { get; private set; }

        /// <summary>
        /// Gets a value that determines if this receiver is currently in detection mode.
        /// </summary>
        protected bool IsDetecting { get; private set; }

        protected int MaxDetectionErrorCount { get; set; }

        protected int SaveCommandsSent { get; private set; }

        protected uint TotalDetectionDataReceived { get; private set; }

        internal string? DetectionHint { get; set; }

        /// <summary>
        /// Gets the logger factory used to create loggers for this receiver and its components.
        /// </summary>
        protected ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// Gets the logger for this receiver.
        /// </summary>
        protected ILogger Logger { get; }

        /// <inheritdoc />
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public NtripController NtripController { get; }

        /// <inheritdoc />
        public virtual string ReceiverModel => string.Empty;

        /// <inheritdoc />
        public virtual string ReceiverSerialNumber => string.Empty;

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            await this.DisposeAsync(true).ConfigureAwait(false);

            this.Dispose(false);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public INmeaProcessor NmeaProcessor { get; }

        #endregion

        #region Methods

        /// <inheritdoc />
        public async virtual Task<DetectionResult> Detect(IGnssDataProvider dataProvider, CancellationToken? cancellationToken = null)
        {
            if (this.DataProvider != null && !ReferenceEquals(dataProvider, this.DataProvider))
            {
                // Unsubscribe from previous data provider
                this.Logger.LogWarning("Data provider was not previously unsubscribed before detection");
                this.UnsubscribeDataProvider(this.DataProvider);
            }
            this.DataProvider = dataProvider;

            var enabled = false;
            this.DetectionSuccessful = false;
            this.Logger.LogDebug("Detecting {ReceiverName} receiver data", ReceiverName);
            // Continuations run asynchronously so a TrySetResult raised on the data provider's
            // receive thread doesn't resume the rest of Detect on that same thread.
            this._detectionDataCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.IsDetecting = true;
            this.ErrorCount = 0;

            DetectionResult? result = null;
            Exception? initException = null;

            try
            {
                // Ensure the data provider is enabled
                if (!dataProvider.IsEnabled)
                {
                    this.Logger.LogInformation("Enabling data provider for detection");
                    await dataProvider.Enable(cancellationToken).ConfigureAwait(false);
                    cancellationToken?.ThrowIfCancellationRequested();
                    enabled = true;
                }

                await this.OnDetectionStart(dataProvider).ConfigureAwait(false);

                // Wait for data to show up
                try
                {
                    // Completes when the detection completion is signalled or the provider is
                    // disabled. A DetectionTimeout expiry comes back as an
                    // OperationCanceledException that is handled just below. A cancelled caller
                    // token also lands there.
                    await this.WaitForDataDetection(cancellationToken ?? CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                    this.Logger.LogDebug("No receiver data detected on {ReceiverName}", ReceiverName);
                    this.UnsubscribeDataProvider(dataProvider);
                    this.OnDetectionTimeout();
                    // A timeout is reported as Timeout if any data at all arrived during this
                    // attempt. OnDetectionCompleted below still decides whether
                    // DetectionSuccessful ends up true.
                    result = this.DetectionDataReceived == 0 ? DetectionResult.NoData : DetectionResult.Timeout;
                    this.DetectionSuccessful = false;
                }
            }
            catch (Exception ex)
            {
                // The exception is held until the shared cleanup below has run, so the provider is
                // unsubscribed and, if it was enabled here, disabled again before the exception
                // goes to the caller.
                initException = ex;
            }

            // OnDetectionCompleted has the final say, even after a timeout or an exception during
            // setup.
            var success = await this.OnDetectionCompleted().ConfigureAwait(false);
            if (success)
            {
                this.DetectionSuccessful = true;
                this.DataProvider = dataProvider;
                result = this.OnDetectionSuccessful();
            }
            else
            {
                this.DetectionSuccessful = false;
                this.UnsubscribeDataProvider(dataProvider);
                this.OnDetectionFailed();

                // This keeps a NoData or Timeout result already set by the timeout path, unless
                // the error limit was reached; reaching the limit always turns the result into
                // Error. Example with MaxDetectionErrorCount 4: ErrorCount 4 gives Error,
                // ErrorCount 2 gives Timeout, and zero errors with zero data gives NoData.
                if (!result.HasValue || this.ErrorCount >= this.MaxDetectionErrorCount)
                {
                    result = (this.ErrorCount < this.MaxDetectionErrorCount) ? DetectionResult.Timeout : DetectionResult.ErrorOut;
                    if (this.ErrorCount == 0 && this.DetectionDataReceived == 0)
                    {
                        result = DetectionResult.NoData;
                    }
                }

                // Automatically disable the provider only if we explicitly enabled it for detection
                // this time. If it was already running before detection, leave it running!
                if (enabled)
                {
                    await dataProvider.Disable().ConfigureAwait(false);
                }

                // After a failed detection no data provider stays attached, so IsEnabled,
                // IsConnected and SupportsNtrip all read false.
                this.DataProvider = null;
            }

            this.IsDetecting = false;
            // SupportsNtrip is true only when detection kept a provider and that provider is
            // enabled.
            this.SupportsNtrip = this.DataProvider?.IsEnabled ?? false; // Turn off SupportsNtrip flag if the detection fails
            this._detectionDataCompletion = null;
            // The per-attempt counters are reset so the next Detect call and the enabled-change
            // handler start from zero. TotalDetectionDataReceived is not reset here; only provider
            // unsubscription or disabling clears it.
            this.ErrorCount = 0;
            this.DetectionDataReceived = 0;
            this.UpdateIsConnected();

            if (initException is not null)
            {
                // This rethrows with the original stack trace, after the detection state has been
                // cleaned up.
                ExceptionDispatchInfo.Capture(initException).Throw();
            }

            // Every path above sets result before this point: the success branch, the failure
            // branch, or the timeout handler.
            return result.Value;
        }

        /// <inheritdoc />
        public virtual async Task<DeviceCommandResult?> SendCommand(ReceiverCommand command)
        {
            try
            {
                // The handler is disposed once the command has completed, whether by reply,
                // timeout or exception.
                using var completion = await this.InnerSendCommand(false, command).ConfigureAwait(false);
                // Cancellation, including a command timeout surfaced as cancellation, is reported
                // as a null result rather than thrown.
                return await completion;
            }
            catch (OperationCanceledException)
            {
                this.Logger.LogWarning("Command {Command} (ID: {CommandId}) was cancelled before completion.", command.AsciiCommand, command.CommandId);
                return null;
            }
        }

        /// <inheritdoc />
        public bool DisableNmeaProcessing { get => NmeaProcessor.DisableNmeaProcessing; set => NmeaProcessor.DisableNmeaProcessing = value; }

        /// <inheritdoc />
        public ReceiverUpdateRates EstimatedUpdateRate => NmeaProcessor.EstimatedUpdateRate;

        /// <inheritdoc />
        public virtual async Task SendCommand(string command)
        {
            // Commands sent while no provider is attached or enabled are dropped silently, without
            // an exception.
            if (this.DataProvider == null || !this.IsEnabled)
            {
                // Device is not enabled so we cannot send commands at all
                return;
            }

            var trimmedCommand = command.Trim();

            // Auto-format from "0xFF, 0x30, ..." into "[FF-30-...]" if needed
            if (trimmedCommand.StartsWith("{") && trimmedCommand.EndsWith("}") && trimmedCommand.Contains("0x"))
            {
                var converted = string.Concat("[",
                    trimmedCommand.TrimStart('{').TrimEnd('}').Trim()
                        .Replace("0x", string.Empty)
                        .Replace(", ", "-"),
                    "]");
                trimmedCommand = converted;
            }

            // Try for special bytes mode first
            if (trimmedCommand.StartsWith("[") && trimmedCommand.EndsWith("]"))
            {
                try
                {
                    var byteArray = new List<byte>();
                    // Each dash-separated token must parse as a single hex byte. Example:
                    // "[B5-62-06]" sends three bytes, 0xB5 0x62 0x06.
                    var stringArray = trimmedCommand.TrimStart('[').TrimEnd(']').Split('-');
                    foreach (var hexValue in stringArray)
                    {
                        byteArray.Add(byte.Parse(hexValue, System.Globalization.NumberStyles.HexNumber));
                    }
                    await this.DataProvider.SendCommand(byteArray.ToArray()).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    this.Logger.LogWarning(e, "Failed to send {Command} as binary data", command);
                    // Revert to ASCII command mode if that fails
                    await this.DataProvider.SendCommand(command).ConfigureAwait(false);
                }
                return;
            }

            // ASCII command mode
            await this.DataProvider.SendCommand(command).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public virtual Task Save(ISettingStore storage)
        {
            this._configurations.Save(storage);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public virtual void OnPreviewSave()
        {
            this.SaveCommandsSent = 0;
        }

        /// <inheritdoc />
        public ReceiverConfiguration? GetConfiguration(int key)
        {
            return _configurations.GetConfiguration(key);
        }

        /// <inheritdoc />
        public void ProcessRawNmeaData(GnssDataReceivedEventArgs e)
        {
            this.NmeaProcessor.ProcessRawNmeaData(e);
        }

        /// <inheritdoc />
        public BatteryInfo? LastBatteryInfo => NmeaProcessor?.LastBatteryInfo;

        /// <inheritdoc />
        public FixQuality FixQuality => NmeaProcessor.FixQuality;

        /// <inheritdoc />
        public FixType FixType => NmeaProcessor.FixType;

        /// <inheritdoc />
        public TimeSpan LastReceiveTime => NmeaProcessor?.LastReceiveTime ?? TimeSpan.Zero;

        /// <inheritdoc />
        public GnssPosition Position => NmeaProcessor.Position;

        /// <inheritdoc />
        public GnssPositionStatus Status => NmeaProcessor.Status;

        /// <inheritdoc />
        public GnssSatelliteInfo SatelliteInfo => NmeaProcessor.SatelliteInfo;
        

        #region GNSS Device

        /// <inheritdoc />
        public bool IsEnabled => this.DataProvider?.IsEnabled ?? false;

        /// <inheritdoc />
        public virtual async Task Disable()
        {
            if (this.DataProvider == null)
            {
                return;
            }
            await this.DataProvider.Disable().ConfigureAwait(false);
        }

        /// <inheritdoc />
        public virtual async Task Enable(CancellationToken cancellationToken = default)
        {
            if (this.DataProvider == null)
            {
                this.Logger.LogDebug("GNSS receiver does not have a data provider to enable");
                return;
            }

            if (this.DataProvider.IsEnabled)
            {
                this.Logger.LogWarning("GNSS receiver was enabled previously");
                return;
            }

            await this.DataProvider.Enable(cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region GNSS Receiver

        /// <inheritdoc />
        public IGnssDataProvider? DataProvider
        {
            get => _dataProvider;
            set
            {
                if (!ReferenceEquals(_dataProvider, value))
                {
                    var previous = _dataProvider;
                    _dataProvider = value;
                    this.OnDataProviderChanged(previous, value);
                }
            }
        }

        /// <inheritdoc />
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                if (_isConnected == value)
                    return;

                _isConnected = value;
                IsConnectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <inheritdoc />
        public abstract string ReceiverName { get; }

        /// <inheritdoc />
        public bool SupportsNtrip { get; private set; }

        #endregion

        #region Configurations

        ConfigurationContainer IConfigurationManager.Container => _configurations;

        public ConfigurationGroup Configurations => _configurations.Configurations;

        /// <inheritdoc />
        public ConfigurationGroup? GetConfigurationGroup(int key)
        {
            return _configurations.GetConfigurationGroup(key);
        }

        public int TotalConfigurations => _configurations.TotalConfigurations;

        /// <inheritdoc />
        public async Task SendConfigurationCommand(ReceiverCommand command)
        {
            using var completion = await InnerSendCommand(true, command).ConfigureAwait(false);
            await completion;
        }

        #endregion

        /// <inheritdoc />
        public bool HasConfiguration(int key)
        {
            return _configurations.HasConfiguration(key);
        }

        /// <inheritdoc />
        public void SetupCommandHandler(ReceiverCommand command)
        {
            command.StartTimer();
            SetupCommandHandler(command, out _, false);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the GnssReceiver and optionally releases the managed resources.
        /// </summary>
        /// <remarks>This method is called by the public Dispose method and during object finalization. When
        /// overriding in a derived class, be sure to call the base implementation to ensure all resources are properly
        /// released. </remarks>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.NtripController.Disconnected -= this.OnNtripControllerDisconnected;
                this.NtripController.Dispose();

                this.NmeaProcessor.Error -= OnNmeaProcessorError;
                this.NmeaProcessor.NmeaParseFailed -= OnNmeaParseFailed;
                this.NmeaProcessor.GnssPositionReceived -= OnNmeaProcessorPositionReceived;
                this.NmeaProcessor.NmeaReceived -= OnNmeaDataReceived;
                _createdNmeaProcessor?.Dispose();

                if (this.DataProvider != null)
                {
                    this.DataProvider.DataReceived -= this.WhenDataReceived;
                    this.DataProvider.Error -= this.WhenErrorReceived;
                    this.DataProvider.Dispose();
                    this.DataProvider = null;
                }
            }
        }

        /// <summary>
        /// Asynchronously releases all resources used by the GnssReceiver and optionally releases managed resources.
        /// </summary>
        /// <remarks>This method is typically called by DisposeAsync to asynchronously clean up managed and
        /// unmanaged resources. When overriding in a derived class, ensure that you call the base class's implementation
        /// to properly release resources allocated at the GnssReceiver level. If disposing is false, only unmanaged
        /// resources should be released.</remarks>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        /// <returns>A ValueTask that represents the asynchronous dispose operation.</returns>
        protected async virtual ValueTask DisposeAsync(bool disposing)
        {
            if (disposing)
            {
                this.NtripController.Disconnected -= this.OnNtripControllerDisconnected;
                this.NtripController.Dispose();
                this.NmeaProcessor.Error -= OnNmeaProcessorError;
                this.NmeaProcessor.NmeaParseFailed -= OnNmeaParseFailed;
                this.NmeaProcessor.GnssPositionReceived -= OnNmeaProcessorPositionReceived;
                this.NmeaProcessor.NmeaReceived -= OnNmeaDataReceived;
                // TryDisposeAsync is used because _createdNmeaProcessor is null when a processor
                // was injected. An injected processor is never disposed here.
                await _createdNmeaProcessor.TryDisposeAsync();

                if (this.DataProvider != null)
                {
                    this.DataProvider.DataReceived -= this.WhenDataReceived;
                    this.DataProvider.Error -= this.WhenErrorReceived;
                    this.DataProvider.IsEnabledChanged -= this.WhenDataProviderEnabledChanges;
                    await this.DataProvider.DisposeAsync().ConfigureAwait(false);
                    this.DataProvider = null;
                }
            }
        }

        /// <summary>
        /// Gets the offset to apply to data frame timeout periods.
        /// </summary>
        /// <returns>A TimeSpan representing the additional duration to add to the data frame timeout for the specified connection
        /// type. The value may be zero for certain connection types.</returns>
        protected virtual TimeSpan GetTimeoutOffset()
        {
            if (this.DataProvider is ISerialGnssDataProvider serial)
            {
                if (serial.BaudRate <= 0)
                {
                    return TimeSpan.FromMilliseconds(500);
                }
                if (serial.BaudRate <= 4800)
                {
                    if (this.IsDetecting)
                    {
                        // During detection the offset grows once more than one data chunk has
                        // arrived. Example at 4800 baud: 4 s before any data has been seen, 12 s
                        // after.
                        if (this.TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(12);
                        }
                        return TimeSpan.FromSeconds(4);
                    }
                    return TimeSpan.FromSeconds(25);
                }
                if (serial.BaudRate <= 9600)
                {
                    if (this.IsDetecting)
                    {
                        if (this.TotalDetectionDataReceived > 1)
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
        /// Handles incoming reply data for the current command.
        /// </summary>
        /// <remarks>This method processes reply data received from the device. When detection
        /// operations are in progress, it logs the data for debugging purposes before passing the data to
        /// the NMEA processor. Subclasses can override this method to change how reply data is interpreted
        /// or handled, but should call the base implementation to ensure that data is passed
        /// to the NMEA processor for standard processing.</remarks>
        protected virtual void HandleReplyData(GnssDataReceivedEventArgs e)
        {
            if (this.IsDetecting)
            {
                this.Logger.LogDebug("Detecting receiver data '{Data}'", e.AsciiData);
            }

            this.NmeaProcessor.ProcessRawNmeaData(e);
        }

        /// <summary>
        /// Handles completion of a GNSS receiver command and processes its result.
        /// </summary>
        /// <remarks>This method is called when a command issued to the GNSS receiver has finished executing.
        /// The default implementation does nothing. Subclasses typically only override this method if they are
        /// performing custom GNSS handling.</remarks>
        protected virtual void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs? args, DeviceCommandResult result)
        {

        }

        /// <summary>
        /// Occurs when the data provider is changed, allowing subscription management for data and error events.
        /// </summary>
        /// <param name="previous">The previous data provider instance that was associated with the receiver before the change.</param>
        /// <param name="value">The new data provider instance that the receiver is being changed to.</param>
        protected virtual void OnDataProviderChanged(IGnssDataProvider? previous, IGnssDataProvider? value)
        {
            // Unsubscribe from previous
            if (previous != null)
            {
                previous.DataReceived -= this.WhenDataReceived;
                previous.Error -= this.WhenErrorReceived;
                previous.IsEnabledChanged -= this.WhenDataProviderEnabledChanges;
            }
            // Subscribe to new
            if (value != null)
            {
                value.DataReceived += this.WhenDataReceived;
                value.Error += this.WhenErrorReceived;
                value.IsEnabledChanged += this.WhenDataProviderEnabledChanges;
            }

            this.UpdateIsConnected();
        }

        /// <summary>
        /// Handles actions required when the GNSS receiver data provider enabled state changes.
        /// </summary>
        /// <remarks>This method can be overridden in a derived class to implement custom behavior when the
        /// enabled state changes, such as adjusting data processing or notifying consumers. The connected endpoint of a
        /// NTRIP stream in also disconnected here if it was enabled.</remarks>
        /// <param name="enabled">A value indicating whether the data provider is enabled. True if the provider is enabled; otherwise, false.</param>
        protected virtual void OnDataProviderEnabledChange(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    return;
                }
                // The NTRIP stream is dropped together with the receiver, because correction data
                // cannot be delivered with the provider disabled.
                if (this.NtripController.Connected)
                {
                    this.NtripController.Disconnect();
                }
                this.Logger.LogInformation("GNSS receiver data provider disabled with {Count} pending commands", this.CommandList.PendingCount);
                // Pending commands are cleared, and any Detect call still waiting is released
                // instead of running out its timeout.
                this.CommandList.Clear();
                this._detectionDataCompletion?.TrySetResult(true);
                this.TotalDetectionDataReceived = 0;

                // Set to NotAvailable only if truly disabled
                if (!IsEnabled)
                {
                    var pos = this.Position;
                    if (pos == null)
                    {
                        return;
                    }

                    // This copies the last position with its fix and accuracy cleared, so that
                    // subscribers see the loss of fix without waiting for new sentences.
                    var notAvailablePos = new GnssPosition(pos)
                    {
                        FixType = FixType.NotAvailable,
                        FixQuality = FixQuality.Invalid,
                        Accuracy = new GnssPositionAccuracy(null, null, null)
                        {
                            EstimatedHorizontalError = null
                        }
                    };

                    // Pass the updated position to the event
                    this.RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(notAvailablePos));
                }
            }
            finally
            {
                this.UpdateIsConnected();
            }
        }

        /// <summary>
        /// Executes logic that occurs when detection of the receiver has failed.
        /// </summary>
        /// <remarks>Override this method to provide custom handling when detection fails. This method is called by the base class when a detection attempt is unsuccessful, allowing derived classes to perform
        /// cleanup or logging operations as needed.</remarks>
        protected virtual void OnDetectionFailed()
        {

        }

        /// <summary>
        /// Handles the event raised when detection of a GNSS receiver type has completed successfully.
        /// </summary>
        /// <remarks>This method is called after a GNSS receiver has been successfully detected. The
        /// default implementation returns <see cref="DetectionResult.Success"/>.</remarks>
        /// <returns>A <see cref="DetectionResult"/> value indicating the outcome of detection. Returns <see
        /// cref="DetectionResult.Success"/> if detection was successful; otherwise, returns another value
        /// indicating the reason for failure.</returns>
        protected virtual DetectionResult OnDetectionSuccessful()
        {
            this.Logger.LogDebug("Receiver type ({Type}) detected successfully.", (this.GetType().Name));
            return DetectionResult.Success;
        }

        /// <summary>
        /// Handles actions to perform when detection times out without receiving a complete detection event.
        /// </summary>
        /// <remarks>This method is called automatically when the detection process exceeds the specified
        /// timeout. Subclasses can override this method to implement custom timeout handling logic.</remarks>
        protected virtual void OnDetectionTimeout()
        {

        }

        /// <summary>
        /// Raises the event that notifies subscribers that the baud rate has changed.
        /// </summary>
        /// <remarks>This method safely invokes the BaudRateChanged event, passing the
        /// specified value as the event data. Derived classes should call this method to ensure
        /// that event handlers are notified when the baud rate is updated. If no handlers
        /// are attached, the method completes silently.</remarks>
        /// <param name="rate">The new baud rate value to be communicated to subscribers.</param>
        protected virtual void RaiseBaudRateChanged(int rate)
        {
            BaudRateChanged?.Invoke(this, rate);
        }

        /// <summary>
        /// Raises the CommandTimeout event to notify subscribers that a receiver command has timed out.
        /// </summary>
        /// <param name="command">The ReceiverCommand instance that has timed out and triggered the event.</param>
        protected virtual void RaiseCommandTimeout(ReceiverCommand command)
        {
            CommandTimeout?.Invoke(this, command);
        }

        /// <summary>
        /// Raises the DataProcessed event using the specified NMEA message event data.
        /// </summary>
        /// <remarks>This method is typically called to signal that a new NMEA message has been processed and is available.</remarks>
        /// <param name="e">An instance of NmeaEventArgs containing information about the processed NMEA message. Cannot be null.</param>
        protected void RaiseDataProcessed(NmeaEventArgs e)
        {
            this.RaiseDataProcessed(new GnssProcessedDataEventArgs(e));
        }

        /// <summary>
        /// Raises the DataProcessed event with the specified event data.
        /// </summary>
        /// <remarks>This method can be overridden in derived classes to customize the notification behavior when data has been processed. If no subscribers are attached, the method completes silently.</remarks>
        /// <param name="e">The event data containing details about the processed data. This parameter cannot be null.</param>
        protected virtual void RaiseDataProcessed(GnssProcessedDataEventArgs e)
        {
            DataProcessed?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the Error event using the specified event data.
        /// </summary>
        /// <remarks>This method is typically called to propagate device error information to
        /// interested subscribers. If no subscribers are attached to the Error event, the method completes
        /// silently.</remarks>
        /// <param name="e">An instance of GnssDeviceErrorEventArgs that contains information about the error that occurred. Cannot be null.</param>
        protected virtual void RaiseError(GnssDeviceErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the GnssPositionReceived event to notify subscribers that a new GNSS position has been received.
        /// </summary>
        /// <remarks>This method is typically called to signal that a new GNSS position fix has been obtained and is available to subscribers. Override this method to customize event raising behavior in derived classes.</remarks>
        /// <param name="e">An instance of GnssPositionReceivedEventArgs that contains information about the received GNSS position. Cannot be null.</param>
        protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs e)
        {
            GnssPositionReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the NmeaParseFailed event to notify subscribers that parsing of an NMEA sentence has failed.
        /// </summary>
        /// <remarks>Override this method in a derived class to customize handling when NMEA sentence parsing fails.</remarks>
        /// <param name="e">The NMEA event data containing information about the parsing failure. Cannot be null.</param>
        protected virtual Task RaiseNmeaParseFailed(NmeaEventArgs e)
        {
            NmeaParseFailed?.Invoke(this, e);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Signals that a response has been received from the detection device.
        /// </summary>
        /// <remarks>This method completes the detection response operation if it has not already
        /// finished. Call this method when a response is required from the GNSS device.</remarks>
        protected void SignalDetectionResponseReceived()
        {
            this._detectionDataCompletion?.TrySetResult(true);
        }

        /// <summary>
        /// Unsubscribes from data and error events previously subscribed to on the specified GNSS data provider.
        /// </summary>
        /// <remarks>After calling this method, the data provider will no longer send data or error
        /// notifications to the GnssReceiver instance unless subscription is restored. This method can be called
        /// multiple times; unsubscribing from an already unsubscribed provider has no effect.</remarks>
        /// <param name="dataProvider">The GNSS data provider from which to stop receiving data and error notifications.</param>
        protected void UnsubscribeDataProvider(IGnssDataProvider dataProvider)
        {
            if (dataProvider == null)
            {
                Logger.LogWarning("Data provider was null when attempting to unsubscribe");
                return;
            }
            dataProvider.DataReceived -= this.WhenDataReceived;
            dataProvider.Error -= this.WhenErrorReceived;
            dataProvider.IsEnabledChanged -= this.WhenDataProviderEnabledChanges;
            // The current provider is cleared only when it is the one being unsubscribed. That
            // setter unsubscribes again and updates IsConnected.
            if (ReferenceEquals(this.DataProvider, dataProvider))
            {
                this.DataProvider = null;
            }
            this.TotalDetectionDataReceived = 0;
        }

        /// <summary>
        /// Handles the event when raw NMEA data is received from the device.
        /// </summary>
        /// <param name="sender">The object that triggered the event, representing the source of the received NMEA data.</param>
        /// <param name="e">The event arguments containing the received NMEA data and related information.</param>
        internal void WhenDataReceived(object? sender, GnssDataReceivedEventArgs e)
        {
            if (this.IsDetecting)
            {
                // Data is counted before the preview hook runs, so it counts toward detection even
                // when a subclass consumes it.
                this.DetectionDataReceived++;
                this.TotalDetectionDataReceived++;

                // Track serial-specific errors
                if (this.DataProvider is ISerialGnssDataProvider serial && serial.SerialPort != null)
                {
                    try
                    {
                        // During detection a serial break condition counts as an error, and so
                        // does a failure to read the break state. Garbage at the wrong baud rate
                        // often shows up this way.
                        if (serial.SerialPort.BreakState)
                        {
                            this.ErrorCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Logger.LogWarning(ex, "Failed to read serial port break state");
                        this.ErrorCount++;
                    }
                }
            }

            if (!OnPreviewDataReceived(e))
            {
                this.HandleReplyData(e);
            }
        }

        protected abstract Task<bool> OnDetectionCompleted();

        protected abstract Task OnDetectionStart(IGnssDataProvider dataProvider);

        /// <summary>
        /// Called when data is received from the receiver before being passed to the NMEA processor.
        /// </summary>
        /// <remarks>Override this method to intercept and inspect received data before NMEA
        /// processing occurs. This method is called by the data received handler and should return true
        /// only if the data should not be processed by default NMEA processor.</remarks>
        /// <param name="e">An EventArgs object containing information about the received data event.
        /// This parameter cannot be null.</param>
        /// <returns>true if data processing should be cancelled and the event short-circuited; otherwise, false.</returns>
        protected abstract bool OnPreviewDataReceived(GnssDataReceivedEventArgs e);

        /// <summary>
        /// Sends the specified receiver command to the underlying device and returns a completion handler for tracking
        /// its execution.
        /// </summary>
        /// <remarks>The returned CommandHandler can be used to monitor the progress or result of the
        /// command. If the device is not ready to accept commands, the handler is failed with an
        /// <see cref="IOException"/>.</remarks>
        /// <param name="isConfigurationCommand">true if the command is a configuration command requiring special handling as defined by the device or protocol;
        /// otherwise, false for standard operational commands.</param>
        /// <param name="command">The command to send to the receiver. Cannot be null.</param>
        /// <returns>A task that represents the asynchronous send operation. The result contains a CommandHandler instance for
        /// monitoring the command's progress.</returns>
        private async Task<CommandHandler?> InnerSendCommand(bool isConfigurationCommand, ReceiverCommand command)
        {
            // SetupCommandHandler always returns true, so the only early return is when
            // DisableSendCommand is set. In that case the handler stays pending and can still
            // complete through a reply or a timeout.
            if (!this.SetupCommandHandler(command, out var completion) || this.DisableSendCommand)
            {
                return completion;
            }

            try
            {
                this.Logger.LogDebug("OUT: {Command}", command);
                if (this.DataProvider == null || !this.DataProvider.IsEnabled)
                {
                    this.Logger.LogWarning("Cannot send command {Command} because GNSS provider is not enabled", command);
                    // The handler is removed before the exception is thrown. The catch below then
                    // fails the handler, so the caller sees the IOException when awaiting it.
                    this.CommandList.RemoveHandler(completion);
                    throw new IOException(string.Format(Resources.SerialPortClosedError, command));
                }

                // This counts every command that reaches the device. OnPreviewSave resets the
                // counter to zero.
                this.SaveCommandsSent++;

                await command.OnSend(this, isConfigurationCommand).ConfigureAwait(false);

                // Don't complete the task if the command is waiting for a reply
                if (!command.HasReply)
                {
                    completion.TryComplete();
                }
                else if (command.Timeout > TimeSpan.Zero)
                {
                    // Enable the command's NMEA timeout now
                    completion.EnableTimeout(this.GetTimeoutOffset());
                }
            }
            catch (Exception e)
            {
                completion.TrySetException(e);
            }

            return completion;
        }

        /// <summary>
        /// Handles processing of NMEA data received from the serial GNSS data source.
        /// </summary>
        /// <param name="sender">The object that triggered the event, typically the data source or processor.</param>
        /// <param name="e">The event data containing the processed NMEA message.</param>
        private void OnNmeaDataReceived(object? sender, NmeaEventArgs e)
        {
            this.RaiseDataProcessed(new GnssProcessedDataEventArgs(e));
        }

        /// <summary>
        /// Handles failure to parse an NMEA sentence received from the device.
        /// </summary>
        /// <param name="sender">The object that initiated the event.</param>
        /// <param name="e">The event data containing information about the NMEA sentence that failed to parse.</param>
        private void OnNmeaParseFailed(object? sender, NmeaEventArgs e)
        {
            var ea = e;
            // Parse-failure handlers run on the thread pool, so slow subscribers do not block the
            // NMEA processing path. Exceptions from the handlers are absorbed by
            // SafeFireAndForget.
            Task.Run(() => this.RaiseNmeaParseFailed(ea)).SafeFireAndForget();
        }

        private void OnNmeaProcessorError(object? sender, GnssDeviceErrorEventArgs e)
        {
            this.RaiseError(e);
        }

        /// <summary>
        /// Handles updates to the GNSS device's position.
        /// </summary>
        /// <param name="sender">The object that triggered the event</param>
        /// <param name="e">An EventArgs object containing event data.</param>
        private void OnNmeaProcessorPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
        {
            if (e.Position != null)
            {
                // A name already set on the position is kept. If ReceiverName is null, the type
                // name is used instead.
                e.Position.PositionProviderName ??= this.ReceiverName ?? this.GetType().Name;
                if (e.Position.PositionSourceType == PositionSourceType.Unknown)
                {
                    e.Position.PositionSourceType = PositionSourceType.ExternalGnssReceiver;
                }
            }
            this.RaiseGnssPositionReceived(e);
        }

        private void OnNtripControllerDisconnected(object? sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            if (!ntripStreamDisconnectedEventArgs.Unexpected)
            {
                return;
            }
            Logger.LogWarning("Receiver lost NTRIP connection unexpectedly");

            this.RaiseError(new GnssDeviceErrorEventArgs(new Exception(Resources.LostNtripConnectionError), false));
            NotificationHelper.SendUser(this, new NotificationArgs(Resources.LostNtripConnectionError, Resources.NTRIPConnection, Severity.Warning, NotificationActionGroup.NtripConfiguration));
        }

        /// <summary>
        /// Sets up this to prepare it for data reception and pass it through this receiver if applicable.
        /// </summary>
        /// <param name="command">This is of type Command which represents the command that was sent on the serial port.
        /// from this receiver. This parameter cannot be null.</param>
        /// <param name="handler">CommandHandler object</param>
        /// <returns>True if the command was successfully added to the pending commands and the timeout was set;
        /// otherwise, false.</returns>
        private bool SetupCommandHandler(ReceiverCommand command, out CommandHandler? handler, bool insert = true)
        {
            // The timeout callback raises CommandTimeout only for commands not flagged to fail
            // silently.
            handler = this.CommandList.EnableHandler(command, insert, c =>
            {
                if (!c.FailSilently)
                {
                    this.RaiseCommandTimeout(c);
                }
            });
            return true;
        }

        /// <summary>
        /// Updates the value of the IsConnected property to reflect whether the GNSS data provider is enabled.
        /// </summary>
        /// <remarks>Call this method to ensure that the IsConnected property accurately reflects the current
        /// state of the data provider. This method does not change any other connection state.</remarks>
        private void UpdateIsConnected()
        {
            // The IsConnected setter raises IsConnectedChanged only when the value actually
            // changes.
            this.IsConnected = this.DataProvider?.IsEnabled ?? false;
        }

        private async Task WaitForDataDetection(CancellationToken cancellationToken)
        {
            try
            {
                // The wait ends at whichever comes first: DetectionTimeout in milliseconds (1250
                // by default), or the caller's token.
                using var timeoutTokenSource = new CancellationTokenSource(this.DetectionTimeout);
                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token);
                // If no detection is in progress, _detectionDataCompletion is null and the awaited
                // task is null.
                await (this._detectionDataCompletion?.Task).WithCancellation(linkedTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // No signalling has occurred yet, maybe some data has been received though.
                cancellationToken.ThrowIfCancellationRequested();

                // Check if we have any data detected and error counters haven't hit the limit
                if (this.DetectionDataReceived == 0 || (this.DetectionDataReceived > 0 && this.ErrorCount < this.MaxDetectionErrorCount))
                {
                    // The detection completion gets a further half of DetectionTimeout; if that
                    // also runs out, the cancellation goes to the caller.
                    using var additionalTimeoutTokenSource = new CancellationTokenSource(this.DetectionTimeout / 2);
                    using var additionalLinkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, additionalTimeoutTokenSource.Token);
                    await (this._detectionDataCompletion?.Task).WithCancellation(additionalLinkedTokenSource.Token);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles changes to the enabled state of the data provider.
        /// </summary>
        /// <param name="sender">The data provider whose enabled state has changed.</param>
        /// <param name="e">An EventArgs object containing event data. This parameter is not used.</param>
        private void WhenDataProviderEnabledChanges(object? sender, EventArgs e)
        {
            if (sender is not IGnssDataProvider provider)
            {
                return;
            }
            OnDataProviderEnabledChange(provider.IsEnabled);
        }

        /// <summary>
        /// Handles errors received from the GNSS data provider and processes them according to the current device
        /// state.
        /// </summary>
        /// <remarks>If the system is in the detecting state and the number of received errors exceeds the
        /// configured maximum, the data provider is unsubscribed and the detection wait is signalled.
        /// Otherwise, the error is reported via the standard error event.</remarks>
        /// <param name="sender">The source of the error event. Typically the data provider instance that encountered the error.</param>
        /// <param name="e">An object containing information about the error that occurred.</param>
        private void WhenErrorReceived(object? sender, GnssDeviceErrorEventArgs e)
        {
            this.ErrorCount++;

            // During detection, errors are only counted until the count passes
            // MaxDetectionErrorCount. Example with the limit at 4: errors 1 to 4 are still raised
            // as events; the fifth ends detection early and is not raised.
            if (this.IsDetecting && this.ErrorCount > this.MaxDetectionErrorCount)
            {
                this.Logger.LogWarning("Exceeded maximum detection error count");
                // Unsubscribing also clears DataProvider, because it is the current provider.
                // Signalling then wakes Detect at once instead of letting it wait out the timeout.
                this.UnsubscribeDataProvider(this.DataProvider);
                this.DetectionSuccessful = false;
                this.SignalDetectionResponseReceived();
                return;
            }

            this.RaiseError(e);
        }
        #endregion
    }
}
