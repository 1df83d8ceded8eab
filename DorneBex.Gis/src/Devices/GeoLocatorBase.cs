using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

/// <summary>
/// Base for location sources: derived classes call SetCurrentPosition and set IsListening, and this
/// class raises the matching events.
/// </summary>
public abstract class GeoLocatorBase : IGeoLocator, IDisposable, IAsyncDisposable
{
	bool _isListening = false;

	public abstract string ProviderName { get; }

	public abstract Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default);

	public abstract Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default);

	public abstract Task<bool> StopListeningAsync();

	public async ValueTask DisposeAsync()
	{
		await DisposeAsyncInternal().ConfigureAwait(false);
		// Passing false tells Dispose(bool) that the async path already released the async-owned
		// resources.
		Dispose(false);
		GC.SuppressFinalize(this);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	public bool IsListening
	{
		get => _isListening;
		protected set
		{
			// Raises the event only on a real change, so repeated sets with the same value stay
			// silent.
			if (_isListening != value)
			{
				_isListening = value;
				IsListeningChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler? IsListeningChanged;

	public GnssPosition? LastReceivedPosition { get; private set; }

	public virtual Task<GnssPosition> GetLastKnownLocationAsync()
	{
		// Returns null until the first position has been set; no device query is made.
		return Task.FromResult<GnssPosition>(LastReceivedPosition);
	}

	public event EventHandler<GnssPositionReceivedEventArgs>? PositionChanged;

	protected virtual void Dispose(bool disposing)
	{
	}

	protected virtual ValueTask DisposeAsyncInternal()
	{
		return ValueTask.CompletedTask;
	}

	protected void SetCurrentPosition(GnssPosition position)
	{
		LastReceivedPosition = position;
		PositionChanged?.Invoke(this, new GnssPositionReceivedEventArgs(position));
	}

	protected void SetCurrentPosition(GnssPositionReceivedEventArgs args)
	{
		// A null position in the args also clears the last received position.
		LastReceivedPosition = args.Position;
		PositionChanged?.Invoke(this, args);
	}
}

public static class GeoLocatorExtensions
{
	public static IObservable<bool> ObserveIsListening(this IGeoLocator locator)
	{
		// Subscribers get the current value first, then each distinct change, so a repeated event
		// with the same value is dropped.
		return Observable
			// Start with the current state so there is no unknown state at first subscription
			.StartWith(Observable
				// Convert the native event into an observable (pushes changes to the IObservable when the native event handler is raised) and select the boolean property value
				.FromEventPattern(h => locator.IsListeningChanged += h, h => locator.IsListeningChanged -= h)
				.Select(_ => locator.IsListening), locator.IsListening)
				// only continue when the value has actually changed.
				.DistinctUntilChanged();
	}

	public static IObservable<GnssPosition> ObservePosition(this IGeoLocator locator)
	{
		// No DistinctUntilChanged here, so every position event is pushed, including null
		// positions and the null start value before any fix.
		return Observable
			// Start with the current state so there is no unknown state at first subscription
			.StartWith(Observable
				// Convert the native event into an observable (pushes changes to the IObservable when the native event handler is raised) and select the position
				.FromEventPattern<GnssPositionReceivedEventArgs>(h => locator.PositionChanged += h, h => locator.PositionChanged -= h)
				.Select(a => a.EventArgs.Position), locator.LastReceivedPosition);
	}


	/// <summary>
	/// Starts averaging the specified geo locator positions.
	/// </summary>
	/// <returns>The GnssPositionAverager Task</returns>
	/// <param name="geoLocator">The geolocator.</param>
	/// <param name="filter">An optional filter.</param>
	public static async Task<GnssPositionAverager> StartAveraging(this IGeoLocator geoLocator, IGnssPositionFilter filter = null)
	{
		var session = await TryStartCaptureSession(geoLocator)
			.ConfigureAwait(false);
		return new GnssPositionAverager(session, filter);
	}

	/// <summary>
	/// Starts a capture session if one can be session, otherwise crates a pass-thru session.
	/// </summary>
	/// <returns>The GnssSession IGnssSession.</returns>
	/// <param name="geoLocator">The geolocator.</param>
	public static async Task<IGeoLocationSession> TryStartCaptureSession(this IGeoLocator geoLocator)
	{
		if (geoLocator is IGeoLocationSessionProvider gnssSessionProvider)
		{
			return await gnssSessionProvider.StartCaptureSession().ConfigureAwait(false);
		}
		return new PassthroughGeoLocationSession(geoLocator);
	}

	/// <summary>
	/// Starts a navigation session if one can be session, otherwise crates a pass-thru session.
	/// </summary>
	/// <returns>The GnssSession IGnssSession.</returns>
	/// <param name="geoLocator">The geolocator.</param>
	public static async Task<IGeoLocationSession> TryStartNavigationSession(this IGeoLocator geoLocator)
	{
		if (geoLocator is IGeoLocationSessionProvider gnssSessionProvider)
		{
			return await gnssSessionProvider.StartNavigationSession().ConfigureAwait(false);
		}
		return new PassthroughGeoLocationSession(geoLocator);
	}
}
