using System.Collections.Generic;

namespace DorneBex.Gis.Devices;

/// <summary>
/// A GeolocationManager is a singleton services that monitors all available providers and the one that it is currently
/// using to advance the cause of GPS positioning within the app. Will choose the best provider and switch dynamically
/// as new, more accurate, GPS signals are available.  Implements the <see cref="IGeoLocator"/> interface to support
/// dependency injection contracts.
/// </summary>
/// <seealso cref="IGeoLocator"/>
public interface IGeolocationManager : IGeoLocator, IGeoLocationSessionProvider
{
	/// <summary>
	/// The currently active provider we are using to do stuff with.
	/// </summary>
	IGeoLocator? CurrentProvider { get; }

	/// <summary>
	/// A flag that indicates that the connection was deliberately broken and discourages automatic retry.
	/// </summary>
	bool IsUserDisconnect { get; set; }

	/// <summary>
	/// Returns the full list of the last detected available providers, not just the ones that are current and enabled.
	/// </summary>
	IReadOnlyList<IGeoLocator> LastDetectedProviders { get; }

	/// <summary>
	/// A change notification that fires when the current provider has changed.  You should never stash a reference to
	/// the current provider, it will change and your reference will become stale and obsolete.
	/// </summary>
	event EventHandler? CurrentProviderChanged;

	/// <summary>
	/// Rescans for providers; the result also becomes LastDetectedProviders.
	/// </summary>
	Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken);

	/// <summary>
	/// Get the current external device connection and prepare it for service
	/// for the GNSS device monitoring services.
	/// </summary>
	Task EnableProvider(IGeoLocator locator);

	/// <summary>
	/// This event publisher raises a OnProviderDetected event for IPositionProvider subscribers.
	/// </summary>
	event EventHandler<ProviderEventArgs>? ProviderDetected;

	/// <summary>
	/// This event publisher raises a OnProviderRemoved event for IPositionProvider subscribers.
	/// </summary>
	event EventHandler<ProviderEventArgs>? ProviderRemoved;

	/// <summary>
	/// This event publisher raises a OnProviderUpdated event for IPositionProvider subscribers.
	/// </summary>
	event EventHandler<ProviderEventArgs>? ProviderUpdated;
}
