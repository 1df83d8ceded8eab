/*
 * Exposes the Windows Geolocator as a GeoLocatorBase that instances obtain only through TryCreate.
 * StartListeningAsync subscribes to the geolocator's events, clears the current position, seeds it
 * from the base's last known location and then recomputes IsListening. Each PositionChanged event
 * is converted to a GnssPosition and stored, along with a JSON-derived metadata dictionary and the
 * raw Geoposition. GetPositionAsync starts listening if needed and then queries a position
 * directly. StopListeningAsync unsubscribes and drops the geolocator, and the status handler keeps
 * IsListening in step with it.
 */
using Windows.Devices.Geolocation;

using DorneBex.Gis.Devices;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Units;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace Uinta.Wpf.Services;

public class UwpGeolocator : GeoLocatorBase, IMetaDataGeoLocator
{
	#region Fields

	/// <summary>
	/// Created by HookGeoLocator and set back to null by StopListeningAsync.
	/// </summary>
	private Geolocator? _geolocator;

	/// <summary>
	/// Set by StopListeningAsync and cleared by StartListeningAsync; UpdateIsListening requires it
	/// to be false.
	/// </summary>
	private bool _stopped;

	#endregion

	#region Construction

	UwpGeolocator(ILogger<UwpGeolocator> logger) : base()
	{
		Logger = logger;
	}

	#endregion

	#region Properties

	public Geoposition? LastGeoposition { get; private set; }

	protected ILogger Logger { get; }

	#endregion

	#region Methods

	public override async Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout = null!, CancellationToken token = default)
	{
		if (!IsListening || _geolocator == null)
		{
			// Passes timeout (default 2 s) as minimumTime and 0.5 as minimumDistance;
			// StartListeningAsync does not use either value.
			await StartListeningAsync(timeout ?? TimeSpan.FromSeconds(2), 0.5);
		}

		// Accepts a cached fix up to 2 minutes old and waits at most timeout, which defaults to 1
		// s here.
		var geoPosition = await _geolocator!.GetGeopositionAsync(TimeSpan.FromMinutes(2), timeout ?? TimeSpan.FromSeconds(1));
		var result = ConvertToGnssPosition(geoPosition);

		SetCurrentPosition(result);


		return result;
	}

	public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default)
	{
		_stopped = false;

		HookGeoLocator();
		// Discards any position from an earlier session before asking the base for the last known
		// location.
		base.SetCurrentPosition((GnssPosition?)null);

		SetCurrentPosition(await GetLastKnownLocationAsync());
		// Runs after hooking, so _geolocator exists and its LocationStatus decides the result; the
		// method returns true either way.
		UpdateIsListening();

		return true;
	}

	public override Task<bool> StopListeningAsync()
	{
		_stopped = true;
		if (_geolocator != null)
		{
			_geolocator.StatusChanged -= OnGeolocatorStatusChanged;
			_geolocator.PositionChanged -= OnGeolocatorPositionChanged;
			_geolocator = null;
		}

		UpdateIsListening();

		return Task.FromResult(true);
	}

	public override string ProviderName { get; } = "Windows Location Services";

	public Dictionary<string, object>? LastPositionMetaData { get; private set; }

	public static bool TryCreate(ILogger<UwpGeolocator> logger, out UwpGeolocator? locator)
	{
		// Major 5 is rejected; 6.1 build 7601 is rejected because minor < 2 and build < 7700; 6.2
		// build 9200 is accepted.
		if (Environment.OSVersion.Version.Major < 6 ||
			(Environment.OSVersion.Version.Major <= 6 && Environment.OSVersion.Version.Minor < 2 && Environment.OSVersion.Version.Build < 7700))
		{
			locator = null;

			return false;
		}
		else
		{
			locator = new UwpGeolocator(logger);

			return true;
		}

	}

	private GnssPosition ConvertToGnssPosition(Geoposition? position)
	{
		// The timestamp comes from the fix in UTC, while ReceiveTime is the local time of
		// conversion.
		var result = new GnssPosition(position!.Coordinate.Timestamp.UtcDateTime, position.Coordinate.Point.Position.Latitude, position.Coordinate.Point.Position.Longitude, position.Coordinate.Point.Position.Altitude)
		{
			TrueHeading = position.Coordinate.Heading,
			Speed = new Speed(position.Coordinate.Speed),
			ReceiveTime = DateTime.Now,
			PositionSourceType = ToPositionSourceType(position.Coordinate.PositionSource),
			PositionProviderName = $"UWP_{position.Coordinate.PositionSource}",
		};

		// Only Satellite gets FixQuality.GPS; each other listed source gets Simulation. FixType is
		// Unknown in every case.
		switch (position.Coordinate.PositionSource)
		{
			case PositionSource.Cellular:
				result.FixType = FixType.Unknown;
				result.FixQuality = FixQuality.Simulation;
				break;
			case PositionSource.Satellite:
				result.FixType = FixType.Unknown;
				result.FixQuality = FixQuality.GPS;
				break;
			case PositionSource.WiFi:
				result.FixType = FixType.Unknown;
				result.FixQuality = FixQuality.Simulation;
				break;
			case PositionSource.IPAddress:
				result.FixType = FixType.Unknown;
				result.FixQuality = FixQuality.Simulation;
				break;
			case PositionSource.Unknown:
				result.FixType = FixType.Unknown;
				result.FixQuality = FixQuality.Simulation;
				break;
			case PositionSource.Default:
				result.FixType = FixType.Unknown;
				result.FixQuality = FixQuality.Simulation;
				break;
			case PositionSource.Obfuscated:
				result.FixType = FixType.Unknown;
				result.FixQuality = FixQuality.Simulation;
				break;
		}

		// A value of zero or less leaves Accuracy unset.
		if (position.Coordinate.Accuracy > 0)
		{
			result.Accuracy = new GeopositionAccuracy(position);
		}
		return result;
	}

	private void HookGeoLocator()
	{
		if (_geolocator == null)
		{
			_geolocator = new Geolocator { DesiredAccuracyInMeters = 5 };
		}
		else
		{
			// Unsubscribing first keeps a repeated start from attaching each handler twice.
			_geolocator.StatusChanged -= OnGeolocatorStatusChanged;
			_geolocator.PositionChanged -= OnGeolocatorPositionChanged;
		}

		_geolocator.StatusChanged += OnGeolocatorStatusChanged;
		_geolocator.PositionChanged += OnGeolocatorPositionChanged;
	}

	private void OnGeolocatorPositionChanged(Geolocator sender, PositionChangedEventArgs args)
	{
		if (args.Position != null)
		{
			try
			{
				// Round-trips the Geoposition through JSON to get a dictionary of its top-level
				// properties; on failure the error is logged and the previous metadata stays.
				var json = JsonConvert.SerializeObject(args.Position);

				LastPositionMetaData = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
			}
			catch (Exception e)
			{
				Logger.LogError(e);
			}

			// Runs even when building the metadata failed.
			SetCurrentPosition(ConvertToGnssPosition(args.Position));
			LastGeoposition = args.Position;
		}
	}

	private void OnGeolocatorStatusChanged(Geolocator sender, StatusChangedEventArgs args)
	{
		Logger.LogDebug("Geolocator status changed to: {0}", args.Status);

		// Re-evaluates listening, so a Disabled or NotAvailable status turns it off.
		UpdateIsListening();
	}

	private PositionSourceType ToPositionSourceType(PositionSource coordinatePositionSource)
	{
		switch (coordinatePositionSource)
		{
			case PositionSource.Cellular:
				return PositionSourceType.NetworkLocationProvider;
			case PositionSource.Satellite:
				return PositionSourceType.ExternalGnssReceiver;
			case PositionSource.WiFi:
				return PositionSourceType.NetworkLocationProvider;
			case PositionSource.IPAddress:
				return PositionSourceType.NetworkLocationProvider;
			case PositionSource.Unknown:
				return PositionSourceType.Unknown;
			case PositionSource.Default:
				return PositionSourceType.UserDefined;
			default:
				return PositionSourceType.Unknown;
		}
	}

	private void UpdateIsListening()
	{
		try
		{
			// Requires a geolocator, no stop request, and a status other than Disabled or
			// NotAvailable; any exception is logged and counts as not listening.
			IsListening = _geolocator != null && _geolocator.LocationStatus != PositionStatus.Disabled && !_stopped && _geolocator.LocationStatus != PositionStatus.NotAvailable;
		}
		catch (Exception e)
		{
			Logger.LogError(e);
			IsListening = false;
		}
	}

	#endregion
}
