/*
 * Geo-locator for one serial port that builds its real locator only when first needed and releases
 * it when listening stops. On the first start or position request it opens a data provider from
 * the supplied factory and asks the receiver host to detect a receiver on it. A detected receiver
 * is wrapped in GnssReceiverGeoLocator; otherwise the code falls back to DataProviderGeoLocator.
 * The inner locator's position and listening events are relayed through this instance, and a
 * single-entry semaphore serialises creation and disposal.
 */
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;
using System.Runtime.ExceptionServices;

namespace DorneBex.Gis.Devices;

public sealed class LazyGnssReceiverGeoLocator : GeoLocatorBase, IPortInfoGeoLocator, IGeoLocator, IGnssReceiverGeoLocator, INmeaGeoLocator
{
    public LazyGnssReceiverGeoLocator(
        SerialPortInfo portInfo,
        IGnssReceiverHost receiverHost,
        ILoggerFactory loggerFactory,
        Func<CancellationToken, Task<IGnssDataProvider>> dataProvider
        )
    {
        _receiverHost = receiverHost ?? throw new ArgumentNullException(nameof(receiverHost));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<LazyGnssReceiverGeoLocator>();
        _dataProvider = dataProvider;
        PortInfo = portInfo;
    }

    /// <summary>
    /// All three are null while no inner locator exists, for example before the first start or
    /// after a successful stop.
    /// </summary>
    public IGnssReceiver? Receiver => (_locator as GnssReceiverGeoLocator)?.Receiver;
    public IGnssDataProvider? DataProvider => (_locator as INmeaGeoLocator)?.DataProvider;
    public INmeaProcessor? NmeaProcessor => (_locator as INmeaGeoLocator)?.NmeaProcessor;

    public SerialPortInfo PortInfo { get; }

    /// <summary>
    /// The display name wins, then the inner locator's name, then the port name; during detection
    /// no inner locator exists yet, so a port without a display name is named by its port name.
    /// </summary>
    public override string ProviderName
        => PortInfo.DisplayName ?? _locator?.ProviderName ?? PortInfo.PortName;

    public override async Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Creates the inner locator on demand, so asking for a position may open the port and run
        // receiver detection.
        var locator = await TryGetReceiver(true, cancellationToken).ConfigureAwait(false);
        if (locator == null) throw new GeoLocationsUnavailableException();
        return await locator.GetPositionAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default)
    {
        try
        {
            var locator = await TryGetReceiver(true, cancellationToken).ConfigureAwait(false);
            if (locator == null) throw new GeoLocationsUnavailableException();

            return await locator.StartListeningAsync(minimumTime, minimumDistance, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs whether creation or starting succeeds or throws, so IsListening is re-synced
            // with the inner locator on every outcome.
            UpdateIsListening();
        }
    }

    public override async Task<bool> StopListeningAsync()
    {
        try
        {
            // Passing create as false means stopping never opens a port; with no inner locator
            // there is nothing to stop, so success is reported.
            var locator = await TryGetReceiver(false).ConfigureAwait(false);
            if (locator == null) return true;

            var result = await locator.StopListeningAsync().ConfigureAwait(false);
            if (result)
            {
                // A successful stop releases the inner locator and its port, so the next start
                // runs detection again.
                await DisposeReceiver().ConfigureAwait(false);
                return true;
            }
            return false;
        }
        finally
        {
            UpdateIsListening();
        }
    }

    private async Task DisposeReceiver()
    {
        await _lock.WaitAsync().ConfigureAwait(false);

        try
        {
            if (_locator != null)
            {
                // Handlers are detached before disposal, so a locator being torn down can no
                // longer raise events into this instance.
                _locator.PositionChanged -= WhenPositionReceived;
                _locator.IsListeningChanged -= WhenIsListeningChanged;
                try
                {
                    await _locator.TryDisposeAsync().ConfigureAwait(false);
                    UpdateIsListening();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"Failed to dispose GeoLocator");
                }
                finally
                {
                    // Cleared even when disposal fails, so a broken locator is not reused; the
                    // finally in StopListeningAsync then recomputes IsListening as false.
                    _locator = null;
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<IGeoLocator?> TryGetReceiver(
        bool create,
        CancellationToken? cancellationToken = default
        )
    {
        // The whole lookup runs under the lock, so two concurrent first calls cannot both open the
        // port and build two locators.
        await _lock.WaitAsync().ConfigureAwait(false);

        IGnssDataProvider? dataProvider = null;
        try
        {
            if (_locator != null)
            {
                return _locator;
            }
            if (!create)
            {
                return null;
            }

            // dataProvider is tracked outside the inner try so the outer catch can release it if a
            // later step throws.
            dataProvider = await _dataProvider(cancellationToken ?? default)
                .ConfigureAwait(false);

            try
            {
                var receiver = await _receiverHost
                    .DetectReceiverType(dataProvider, true, ProviderName, cancellationToken)
                    .ConfigureAwait(false);

                if (receiver != null)
                {
                    return UpdateLocator(new GnssReceiverGeoLocator(receiver));
                }
                else
                {
                    // No receiver was found, so the probed provider is closed; the fallback
                    // receives the factory and opens its own provider.
                    await dataProvider.DisposeAsync()
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Detection errors are logged and handled like "no receiver", so the fallback is
                // still tried.
                _logger.LogWarning(ex, "Failed to detect receiver type");
                await dataProvider.DisposeAsync()
                    .ConfigureAwait(false);
            }

            // Cancellation is checked only here, before the fallback is built, so a cancelled
            // caller gets OperationCanceledException instead of a fallback locator.
            cancellationToken?.ThrowIfCancellationRequested();

            _logger.LogInformation($"No receiver was detected. Falling back to DataProviderGeoLocator");

            return UpdateLocator(new DataProviderGeoLocator(
                PortInfo,
                _loggerFactory,
                t => _dataProvider(t)
                ));

        }
        catch (Exception ex)
        {
            if (dataProvider != null)
            {
                await dataProvider.TryDisposeAsync()
                    .ConfigureAwait(false);
            }
            // Rethrows the original exception with its stack trace intact once the provider has
            // been released.
            ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }
        finally
        {
            // Released on every path, including the early returns above.
            _lock.Release();
        }
    }

    private void UpdateIsListening()
    {
        IsListening = _locator?.IsListening ?? false;
    }
    private void WhenIsListeningChanged(object sender, EventArgs e)
    {
        UpdateIsListening();
    }
    /// <summary>
    /// Relays a position from the inner locator and stamps this port's provider name only where the
    /// inner locator left it null.
    /// </summary>
    private void WhenPositionReceived(object sender, GnssPositionReceivedEventArgs e)
    {
        if (e.Position is not null)
        {
            e.Position.PositionProviderName ??= ProviderName;
        }
        SetCurrentPosition(e);
    }

    /// <summary>
    /// Reached only while _lock is held; the event handlers are attached before the locator is
    /// stored, and IsListening is synced at once.
    /// </summary>
    private IGeoLocator UpdateLocator(IGeoLocator locator)
    {
        locator.PositionChanged += WhenPositionReceived;
        locator.IsListeningChanged += WhenIsListeningChanged;
        _locator = locator;
        UpdateIsListening();

        return locator;
    }

    /// <summary>
    /// Factory that opens the port's data stream; it is called for each detection attempt and is
    /// also handed to the fallback locator.
    /// </summary>
    private readonly Func<CancellationToken, Task<IGnssDataProvider?>> _dataProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly IGnssReceiverHost _receiverHost;

    /// <summary>
    /// Inner locator; null before the first creation and again after disposal.
    /// </summary>
    private IGeoLocator? _locator;

    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
}
