using System.Diagnostics;
using System.Text;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace DorneBex.Gis.Windows.Services;

/// <summary>
/// Automatically detects NMEA from the COM port, but can be configured for a specific one
/// </summary>
public class SerialPortGeolocator : GeoLocatorBase, INmeaGeoLocator, IPortInfoGeoLocator
{
	private readonly AsyncRetryPolicy _connectPolicy;
	private readonly ILoggerFactory _loggerFactory;

	private (SerialPortGnssDataProvider? Provider, SerialPortInfo? PortInfo) _currentProvider;
	private Task? _enablingTask;

	/// <summary>
	/// The last position acquired by the device. This position may not be current, but it's the most recent one while the GNSS device is active
	/// </summary>
	private GnssPosition? _lastPosition;

	private CancellationTokenSource? _token;

	public SerialPortGeolocator(ILoggerFactory loggerFactory) : this(loggerFactory, new NmeaProcessor(loggerFactory.CreateLogger<NmeaProcessor>()))
	{
	}

	public SerialPortGeolocator(ILoggerFactory loggerFactory, NmeaProcessor nmeaProcessor)
	{
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

		Logger = _loggerFactory.CreateLogger<SerialPortGeolocator>();
		NmeaProcessor = nmeaProcessor;

		NmeaProcessor.GnssPositionReceived += OnPositionChanged;

		// Any failure except cancellation is retried 3 times, waiting 200, 400 and then 600 ms, so
		// up to 4 connection attempts in total. Cancellation stops the retries at once.
		_connectPolicy = Policy.Handle<Exception>(e => e is not OperationCanceledException)
            .WaitAndRetryAsync(3, retryCount =>
            {
	            Logger.LogInformation("Retrying serial port connection");
	            return TimeSpan.FromMilliseconds(200 * retryCount);
            });
    }

	public (SerialPortGnssDataProvider? Provider, SerialPortInfo? PortInfo) GnssDataProvider
	{
		get => _currentProvider;
		// Handlers are detached from the old provider before the swap, so a replaced provider can
		// no longer feed data or change IsListening.
		protected set
		{
			// Do nothing if value didn't change
			if (ReferenceEquals(_currentProvider.Provider, value.Provider)
			    && ReferenceEquals(_currentProvider.PortInfo, value.PortInfo)
	        ) return;
						
			// The finally block refreshes IsListening even if attaching a handler throws.
			try
			{
				if (_currentProvider.Provider != null)
				{
					_currentProvider.Provider.DataReceived -= WhenGnssDataReceived;
					_currentProvider.Provider.Error -= WhenSerialErrorOccurs;
					_currentProvider.Provider.IsEnabledChanged -= WhenIsEnabledChanges;
				}

				_currentProvider = value;

				if (value.Provider == null) return;
			
				value.Provider.DataReceived += WhenGnssDataReceived;
				_currentProvider.Provider.Error += WhenSerialErrorOccurs;
				_currentProvider.Provider.IsEnabledChanged += WhenIsEnabledChanges;
			}
			finally
			{
				// Always check this even when an exception occurs
				UpdateIsListening();
			}
		}
	}

	protected ILogger Logger { get; }
	public NmeaProcessor NmeaProcessor { get; }
	public bool QuickDetect { get; set; }

	public IGnssDataProvider? DataProvider => GnssDataProvider.Provider;

	public override async Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken token = default)
	{
		// Asking for a position while no provider is enabled triggers detection and connection
		// first. This may throw if no port is found or several are found.
		if (GnssDataProvider.Provider is not { IsEnabled: true })
			await StartListeningAsync(TimeSpan.Zero, 0);

		// Without a timeout the wait is 1.5 s, which matches the freshness window for the cached
		// position below.
		timeout ??= TimeSpan.FromSeconds(1.5);

		GnssPosition? position  = null;

		// Use the last known position for a little bit to avoid delays (mostly in tests) 
		if (_lastPosition != null && _lastPosition.GetElapsedTime().TotalSeconds < 1.5)
		{
			// A position younger than 1.5 s is returned without waiting, unless the processor
			// reports a newer one below.
			position = _lastPosition;
		}

		var sw = Stopwatch.StartNew();
		// This local handler shadows the class-level OnPositionChanged. It only captures the next
		// position for this call.
		void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs args)
		{
			if (args.Position != null)
			{
				position = args.Position;
				position.PositionProviderName ??= ProviderName; // Don't override what the position defines as the provider
			}
		}

		NmeaProcessor.GnssPositionReceived += OnPositionChanged;
		// Polls every 3 ms until a position arrives or the timeout passes. A cancelled token ends
		// the wait with an exception from Task.Delay.
		while (sw.Elapsed < timeout && position == null)
		{
			// No estimate lower is 60 hz, so 3 ms seems like a decent delay for all devices
			await Task.Delay(3, token);
		}

		if (position == null)
		{
			Logger.LogWarning("Timeout waiting for updated GNSS position");
		}

		// The handler is detached on the normal path. If cancellation throws from the loop, this
		// line is not reached.
		NmeaProcessor.GnssPositionReceived -= OnPositionChanged;

		// Sometimes we get a position event before position is set. So use position.Position if that happens
		position = NmeaProcessor.Position ?? position;

		// A successful result becomes the new cached position. With no position at all, the fix
		// type and quality go into the exception to aid diagnosis.
		return _lastPosition = position ?? throw new TimeoutException($"Failed to acquire a position from the GNSS device. Fix Type: {NmeaProcessor.FixType} Quality: {NmeaProcessor.FixQuality}");
	}

	public override Task<GnssPosition?> GetLastKnownLocationAsync()
	{
		// If we didn't yet acquire a location, give it one more attempt
		// This is needed mostly for automated testing, but location is re-used anyway
		if (LastReceivedPosition != null) return Task.FromResult(LastReceivedPosition);

		// Asking for the last position before we start listening can delay our GPS timeout causing a test failure
		if (IsListening) return GetPositionAsync(TimeSpan.FromSeconds(1));
        return Task.FromResult<GnssPosition?>(null);
    }

	public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default)
	{
		await InternalEnable(cancellationToken);
		return true;
	}

	public override async Task<bool> StopListeningAsync()
	{
		try
		{
			// Stopping only disables the provider. It stays attached, so a later start can reuse
			// it.
			Logger.LogDebug("Stopping listening on {0}", GetType().Name);

			if (GnssDataProvider.Provider is not null)
			{
				await GnssDataProvider.Provider.Disable();
			}

			return true;
		}
		finally
		{
			UpdateIsListening();
		}
	}

	public override string ProviderName
	{
		get
		{
			// A configured port name wins, but only while it matches the active provider's port
			// (or no provider exists) and is not empty.
			if (PortInfo is not null
			    && (GnssDataProvider.Provider is null || GnssDataProvider.Provider.PortName == PortInfo.PortName)
			    && !string.IsNullOrEmpty(PortInfo.DisplayName)) return PortInfo.DisplayName;

			// An auto-detected port is only named while its provider is enabled.
			if (GnssDataProvider.PortInfo is not null
			    && GnssDataProvider.Provider?.IsEnabled == true)
			{
				return $"Auto detect - {GnssDataProvider.PortInfo.DisplayName}";
			}

			return "Auto detect port";
		}
	}

	INmeaProcessor INmeaGeoLocator.NmeaProcessor => NmeaProcessor;

	public SerialPortInfo? PortInfo { get; set; }

	private static bool IsNmeaData(string nmeaCandidate)
	{
		// A match on "$GP" or "GGA," is enough. Otherwise a "$G" talker prefix, a comma and a CRLF
		// line ending must all appear.
		return nmeaCandidate.Contains("$GP") || nmeaCandidate.Contains("GGA,")
		       || (nmeaCandidate.Contains("$G") && nmeaCandidate.Contains(",") && nmeaCandidate.Contains("\r\n"));
	}

	public async Task<SerialPortInfo[]> DetectGnssComPorts()
	{
		IList<SerialPortInfo> ports;
		
		// If COM port is specified manually, only acquire those ports
		if (PortInfo != null)
		{
			// A configured port is the only candidate, so no enumeration happens.
			ports = new[] { PortInfo };
		}
		else
		{
			// Achieved by listing possible candidate COM ports
			ports = await SerialPortHelper.GetSerialPortInfos(_loggerFactory.CreateLogger("SerialPortHelper"));
		}

		// if we don't know the key device, detect all serial ports
		var isKnownDevice = false;
		if (PortInfo?.IsBluetoothSerial == true) isKnownDevice = true;
		else if (QuickDetect) isKnownDevice = true;

		// Use this cancellation token to limit the total length of time it takes to find GNSS devices
		_token?.Dispose();
		// One 60 s budget is shared by all port probes, which run in parallel.
		_token = new CancellationTokenSource(TimeSpan.FromSeconds(60));
		
		var tasks = new List<Task>();
		foreach (var port in ports)
		{
			tasks.Add(DetectGnssPort(port, _token.Token, isKnownDevice));
		}

		await Task.WhenAll(tasks);

		_token?.Dispose();

		// Only ports whose probe recorded a baud rate count as detected. An empty result throws
		// instead of returning an empty array.
		var ret = ports.Where(p => p.DetectedBaudRate != null).ToArray();
		if (ret.Length == 0)
		{
			Logger.LogWarning("Failed to find GNSS on {0} candidate ports", ports.Count);
			throw new IOException("Failed to detect Serial COM port with GNSS data");
		}

		return ret;
	}

	/// <summary>
	/// Scan the provided port candidate for data that would
	/// indicate the GNSS serial port.
	/// </summary>
	private async Task DetectGnssPort(
		SerialPortInfo port,
		CancellationToken token,
		bool leaveConnectionOpen)
	{
		// The speed with which we can detect the GNSS device is key to a good user experience.
		// Iterating through over 256 ports takes well over 5 seconds, so we want to isolate the
		// likely candidates and only iterate through a few ports between 0-20

		// Start by checking the the port itself is not a GNSS data source (try to auto-detect NMEA)
		var dataProvider = SerialPortGnssDataProvider.Create(port, _loggerFactory);
		try
		{
			await dataProvider.Enable(token);
			var detected = await DetectNmeaData(dataProvider);
			if (detected)
			{
				// Only the first port to detect data is stored, and only if no port was
				// configured.
				PortInfo ??= port;
				return;
			}
		}
		catch (OperationCanceledException)
		{
			// This is OK
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Logger.LogDebug(e, "Serial port {0} could not be probed", port.PortName);
		}
		finally
		{
			await dataProvider.Disable();
		}

		token.Register(t => ((CancellationToken)t!).ThrowIfCancellationRequested(),
			token)
			.Dispose();
	}

	/// <summary>
	/// Enable the GNSS NMEA data provider and attempt to detect NMEA data
	/// </summary>
	/// <param name="dataProvider"></param>
	/// <returns>True when NMEA data is found</returns>
	private async Task<bool> DetectNmeaData(ISerialGnssDataProvider dataProvider)
	{
		var taskSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		var sb = new StringBuilder();
		var detected = false;

		void OnDataReceived(object? sender, GnssDataReceivedEventArgs args)
		{
			// Chunks with none of "$", CRLF, "G" or "P" are dropped so noise does not build up in
			// the buffer.
			if (!args.AsciiData.Contains("$")
			    && !args.AsciiData.Contains("\r\n")
			    && !args.AsciiData.Contains("G")
			    && !args.AsciiData.Contains("P")
			    )
				return;

			sb.Append(args.AsciiData);
			var nmeaCandidate = sb.ToString();
			if (IsNmeaData(nmeaCandidate))
			{
				detected = true;
				taskSource.TrySetResult(true);
				Logger.LogDebug("Detected NMEA: {0}", args.AsciiData);
			}
			else if (!nmeaCandidate.EndsWith("$") && !nmeaCandidate.EndsWith("G") || sb.Length > 1000)
			{
				sb.Clear();
			}
		}

		dataProvider.DataReceived += OnDataReceived;
		// The provider is disabled afterwards only if this method enabled it. A caller's open
		// connection is left as it was.
		var disableDataProvider = false;
		try
		{
			// Note: This may already be enabled if a GNSS Enabled provider enabled it
			if (!dataProvider.IsEnabled)
			{
				await dataProvider.Enable().ConfigureAwait(false);
				disableDataProvider = true;
			}

			// Waits up to 1.5 s for a match. The result is read from detected, so a timeout yields
			// false.
			await taskSource.Task.WithTimeout(TimeSpan.FromSeconds(1.5)).ConfigureAwait(false);

			if (!detected)
			{
				Logger.LogDebug("No NMEA detected on {0}", dataProvider.PortName);
			}

			return detected;
		}
		finally
		{
			dataProvider.DataReceived -= OnDataReceived;
			if (disableDataProvider)
				await dataProvider.Disable().ConfigureAwait(false);
		}
	}

	private async Task<SerialPortInfo?> DetectSerialDataProvider()
	{
		// Iterate through all candidate COM ports looking for those to have GNSS data
		var ports = await DetectGnssComPorts();
		if (ports == null || ports.Length == 0)
		{
			return null;
		}

		// We autodetect, but are configured to not have multiple ports
		if (ports.Length > 1 && !QuickDetect)
		{
			Logger.LogWarning("Multiple GNSS ports detected");
			foreach (var p in ports)
			{
				Logger.LogWarning("{0} @ {1}", p.PortName, p.DetectedBaudRate);
			}

			throw new InvalidOperationException($"Found {ports.Length} COM ports that were providing GNSS data. Specify the PortInfo property directly");
		}
		return ports[0];
	}

	private async Task InternalEnable(CancellationToken cancellationToken)
	{
		var dataProvider = GnssDataProvider.Provider;
		// An already enabled provider is left untouched, so repeated starts do not reconnect.
		if (dataProvider?.IsEnabled == true)
		{
			Logger.LogWarning("Serial port data provider was enabled previously");
			return;
		}

		// The existing provider is reused when it is on the configured port. Otherwise
		// detection runs again.
		if (dataProvider != null
		    && PortInfo?.PortName == dataProvider.PortName)
		{
			Logger.LogDebug("Data provider {0} existed previously", dataProvider.PortName);
		}
		else
		{
			Logger.LogDebug("GNSS dataprovider has not yet been detected");

			var port = await DetectSerialDataProvider().ConfigureAwait(false);
			
			// Serial port info (which includes its model) did not change, so re-use the data provider
			if (GnssDataProvider.Provider != null && GnssDataProvider.PortInfo == port)
			{
				Logger.LogDebug("Re-using existing data provider connection to {0}", port.DisplayName);
				dataProvider = GnssDataProvider.Provider;
			}
			else
			{
				dataProvider = SerialPortGnssDataProvider.Create(port, _loggerFactory);
				dataProvider.IsEnabledChanged += WhenSerialPortEnabledChanges;
				// Assigning through the property attaches the data, error and enabled handlers.
				GnssDataProvider = (dataProvider, port);
			}
		}
		
		// Only the enable step is retried, never detection, so each retry reuses the same
		// provider.
		await _connectPolicy.ExecuteAsync(async t => await dataProvider.Enable(t), cancellationToken);
	}

	private void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
	{
		if (e.Position != null)
		{
			// Only a missing provider name is filled in before the position is published.
			e.Position.PositionProviderName ??= ProviderName; // Don't override what the position defines as the provider
		}

		SetCurrentPosition(e);
	}

	private void UpdateIsListening() => IsListening = GnssDataProvider.Provider?.IsEnabled ?? false;

	private void WhenGnssDataReceived(object? sender, GnssDataReceivedEventArgs e)
	{
		NmeaProcessor.ProcessRawNmeaData(e);
	}

	private void WhenIsEnabledChanges(object? sender, EventArgs e)
	{
		UpdateIsListening();
	}

	private void WhenSerialErrorOccurs(object? sender, GnssDeviceErrorEventArgs e)
	{
		Logger.LogDebug(e.Exception, "GNSS Serial port error: {Exception}", e.Exception.Message);
	}

	private void WhenSerialPortEnabledChanges(object? sender, EventArgs e)
	{
		UpdateIsListening();
	}
}
