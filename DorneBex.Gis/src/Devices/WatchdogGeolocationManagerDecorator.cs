/*
 * Wraps a geolocation manager and passes nearly every member straight through, but intercepts
 * position updates so it can notice when they stop. The constructor subscribes to the inner
 * PositionChanged. Each update resets a watchdog timer, is stored as LastReceivedPosition and is
 * re-raised from this object's own PositionChanged. The timer starts only after the inner manager
 * starts listening successfully with an NMEA or receiver-backed provider, and it stops after a
 * successful stop. If the timer expires while listening, a copy of the last position marked as
 * having no fix is raised in place of real data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.Timers;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices;

/// <summary>
/// A decorator for the <see cref="IGeolocationManager"/> that adds a
/// watchdog timer to detect if GNSS data has stopped flowing, and
/// raises a lost position event if so.
/// </summary>
public sealed class WatchdogGeolocationManagerDecorator : IGeolocationManager, IDisposable
{
    private readonly IGeolocationManager _geolocationManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Seven seconds without a position update counts as lost data.
    /// </summary>
    private static readonly TimeSpan NoFixTimeout = TimeSpan.FromSeconds(7);
    private WatchdogTimer? _watchDog;

    public WatchdogGeolocationManagerDecorator(IGeolocationManager geolocationManager, ILogger<WatchdogGeolocationManagerDecorator> logger)
    {
        _geolocationManager = geolocationManager ?? throw new ArgumentNullException(nameof(geolocationManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The subscription is made in the constructor, so positions flow through this object even
        // before listening starts. Only the watchdog reset depends on IsListening.
        _geolocationManager.PositionChanged += WhenPositionChanges;
    }

    public void Dispose()
    {
        _watchDog?.Dispose();
    }

    public bool IsListening => _geolocationManager.IsListening;

    public event EventHandler IsListeningChanged
    {
        add => _geolocationManager.IsListeningChanged += value;
        remove => _geolocationManager.IsListeningChanged -= value;
    }

    /// <summary>
    /// The last known position
    /// </summary>
    public GnssPosition? LastReceivedPosition { get; private set; }

    public string ProviderName => _geolocationManager.ProviderName;

    /// <summary>
    /// Returns the inner manager's value, not LastReceivedPosition, so a synthesized lost-fix
    /// position does not show up here.
    /// </summary>
    public Task<GnssPosition?> GetLastKnownLocationAsync()
    {
        return _geolocationManager.GetLastKnownLocationAsync();
    }

    public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        return _geolocationManager.GetPositionAsync(timeout, cancellationToken);
    }

    /// <summary>
    /// Raised for both forwarded inner positions and synthesized lost-fix positions. Subscribers
    /// must attach here, because this event is not forwarded to the inner one.
    /// </summary>
    public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged = default!;

    public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default)
    {
        // The watchdog starts only when the inner start reports success. A false result is
        // returned as is, and no timer is created.
        var result = await _geolocationManager.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
        if (!result)
        {
            return false;
        }

        StartWatchdog();
        return true;
    }

    public async Task<bool> StopListeningAsync()
    {
        // If the inner stop fails, the timer keeps running.
        var result = await _geolocationManager.StopListeningAsync();
        if (!result)
        {
            return false;
        }

        StopWatchdog();
        return true;
    }

    public IGeoLocator CurrentProvider => _geolocationManager.CurrentProvider;

    public bool IsUserDisconnect
    {
        get => _geolocationManager.IsUserDisconnect;
        set => _geolocationManager.IsUserDisconnect = value;
    }

    public IReadOnlyList<IGeoLocator> LastDetectedProviders => _geolocationManager.LastDetectedProviders;

    public event EventHandler CurrentProviderChanged
    {
        add => _geolocationManager.CurrentProviderChanged += value;
        remove => _geolocationManager.CurrentProviderChanged -= value;
    }

    public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
    {
        return _geolocationManager.DetectAvailableProviders(cancellationToken);
    }

    public Task EnableProvider(IGeoLocator locator)
    {
        return _geolocationManager.EnableProvider(locator);
    }

    public event EventHandler<ProviderEventArgs>? ProviderDetected
    {
        add => _geolocationManager.ProviderDetected += value;
        remove => _geolocationManager.ProviderDetected -= value;
    }

    public event EventHandler<ProviderEventArgs>? ProviderRemoved
    {
        add => _geolocationManager.ProviderRemoved += value;
        remove => _geolocationManager.ProviderRemoved -= value;
    }

    public event EventHandler<ProviderEventArgs>? ProviderUpdated
    {
        add => _geolocationManager.ProviderUpdated += value;
        remove => _geolocationManager.ProviderUpdated -= value;
    }

    public Task<IGeoLocationSession> StartCaptureSession()
    {
        return _geolocationManager.StartCaptureSession();
    }

    public Task<IGeoLocationSession> StartNavigationSession()
    {
        return _geolocationManager.StartNavigationSession();
    }

    private void OnWatchdogTimeout()
    {
        // A timeout that arrives after listening has stopped is ignored.
        if (!IsListening)
        {
            return;
        }

        _logger.LogWarning("NMEA data timeout");

        var last = LastReceivedPosition;
        // With no recorded position there is nothing to copy, so no event is raised.
        if (last == null)
        {
            _logger.LogDebug("Last position raised was already null");
            return;
        }

        // The copy keeps the last coordinates but marks fix type and quality as unavailable and
        // clears the horizontal error estimate. Consumers therefore see a lost fix rather than a
        // stale valid one.
        var position = new GnssPosition(last)
        {
            FixType = FixType.NotAvailable,
            FixQuality = FixQuality.Invalid,
            Accuracy = new GnssPositionAccuracy
            {
                EstimatedHorizontalError = null
            }
        };

        // Going through UpdatePosition makes this lost-fix copy the new LastReceivedPosition.
        UpdatePosition(new GnssPositionReceivedEventArgs(position));
    }

    private void StartWatchdog()
    {
        var provider = CurrentProvider;
        // Only NMEA locators, and receiver locators that currently have a receiver, are watched.
        // Other providers get no timer.
        if (provider is not INmeaGeoLocator and not IGnssReceiverGeoLocator { Receiver: not null })
        {
            return;
        }

        _watchDog = WatchdogTimer.Start(NoFixTimeout, OnWatchdogTimeout);
    }

    private void StopWatchdog()
    {
        _watchDog?.Dispose();
        _watchDog = null;
    }

    private void UpdatePosition(GnssPositionReceivedEventArgs args)
    {
        LastReceivedPosition = args.Position;
        PositionChanged?.Invoke(this, args);
    }

    private void WhenPositionChanges(object? sender, GnssPositionReceivedEventArgs e)
    {
        try
        {
            if (IsListening)
            {
                // If the timer was already disposed, for example by StopWatchdog, the exception is
                // logged and the position is still forwarded below.
                _watchDog?.Reset();
            }
        }
        catch (ObjectDisposedException ex)
        {
            _logger.LogWarning(ex, "Watchdog was already disposed");
        }

        UpdatePosition(e);
    }
}
