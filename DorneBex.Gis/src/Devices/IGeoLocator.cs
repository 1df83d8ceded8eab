using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

/// <summary>
/// A source of GNSS positions that can be queried on demand or listened to for position changes.
/// </summary>
public interface IGeoLocator
{
	/// <summary>
	/// True between a successful StartListeningAsync call and the matching StopListeningAsync call.
	/// </summary>
	bool IsListening { get; }

	/// <summary>
	/// Null until a first position arrives.
	/// </summary>
	GnssPosition? LastReceivedPosition { get; }

	/// <summary>
	/// The name of this provider.
	/// </summary>
	string ProviderName { get; }

	/// <summary>
	/// May return a cached position rather than a fresh fix; null if none is known.
	/// </summary>
	Task<GnssPosition?> GetLastKnownLocationAsync();

	/// <summary>
	/// Null when no position is obtained before the timeout or cancellation.
	/// </summary>
	Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default);

	/// <summary>
	/// Raised whenever <see cref="IGeoLocator.StartListeningAsync(TimeSpan, double, CancellationToken)" /> and <see cref="IGeoLocator.StopListeningAsync()" /> is called.
	/// </summary>
	event EventHandler IsListeningChanged;

	/// <summary>
	/// Raised whenever a position change has been detected and <see cref="IGeoLocator.StartListeningAsync(TimeSpan, double, CancellationToken)" />
	/// has been called to subscribe to updates in positional data.
	/// </summary>
	event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;

	/// <summary>
	/// The thresholds limit how often PositionChanged fires. Returns false if listening could not
	/// start.
	/// </summary>
	Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default);

	/// <summary>
	/// Returns false if listening could not be stopped.
	/// </summary>
	Task<bool> StopListeningAsync();
}
