/*
 * Turns a GNSS data provider into a geolocator. A provider is built on first use through the
 * injected builder, under a one-slot semaphore. Its raw data is fed to an NmeaProcessor, and every
 * decoded position goes to SetCurrentPosition. That raises the PositionChanged event that
 * GetPositionAsync waits on. IsListening follows the provider's IsEnabled flag through an event
 * subscription. StopListeningAsync disables and disposes the provider, so the next start or
 * position request builds a fresh provider and processor.
 */
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices;

public sealed class DataProviderGeoLocator : GeoLocatorBase, IPortInfoGeoLocator
{
	private readonly Func<CancellationToken, Task<IGnssDataProvider>> _dataProviderBuilder;
	private readonly ILoggerFactory _loggerFactory;
	/// <summary>
	/// Serializes provider creation and disposal, so concurrent callers share one provider instead
	/// of each building their own.
	/// </summary>
	private readonly SemaphoreSlim _lock = new(1, 1);
	private NmeaProcessor? _activeNmeaProcessor;
	private IGnssDataProvider? _dataProvider;

	public DataProviderGeoLocator(
		SerialPortInfo portInfo,
		ILoggerFactory loggerFactory,
		Func<CancellationToken, Task<IGnssDataProvider>> dataProviderBuilder)
	{
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		_dataProviderBuilder = dataProviderBuilder;
		PortInfo = portInfo;
	}

	public IGnssDataProvider? DataProvider
	{
		get => _dataProvider;
		// Moves the IsEnabledChanged subscription from the old provider to the new one and
		// recomputes IsListening. Assigning null therefore drops the subscription and reports not
		// listening.
		private set
		{
			if (_dataProvider == value)
				return;

			if (_dataProvider != null)
				_dataProvider.IsEnabledChanged -= WhenDataProviderIsEnabledChanges;

			_dataProvider = value;

			if (_dataProvider != null)
				_dataProvider.IsEnabledChanged += WhenDataProviderIsEnabledChanges;

			UpdateIsListening();
		}
	}

	public INmeaProcessor? NmeaProcessor => _activeNmeaProcessor;

	public SerialPortInfo PortInfo { get; }

	/// <summary>
	/// Prefers the port's display name and falls back to its raw port name.
	/// </summary>
	public override string ProviderName => PortInfo.DisplayName ?? PortInfo.PortName;

	public override async Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
	{
		// Builds a provider if none exists but does not enable it.
		var dataProvider = await TryGetProvider(true).ConfigureAwait(false);
		if (dataProvider == null)
			return null;

		// Continuations run asynchronously, so the awaiting caller does not resume inline inside
		// the event handler that raised PositionChanged.
		var completion = new TaskCompletionSource<GnssPosition?>(TaskCreationOptions.RunContinuationsAsynchronously);

		void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e) => completion.TrySetResult(e.Position);

		try
		{
			using var disposables = new CompositeDisposable();

			// With a timeout, the caller's token and a timer token are linked. Either one firing
			// cancels the completion, so a timeout surfaces as TaskCanceledException rather than a
			// null result.
			if (timeout.HasValue)
			{
				var timeoutCancellationTokenSource = new CancellationTokenSource(timeout.Value);
				disposables.Add(timeoutCancellationTokenSource);

				var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellationTokenSource.Token);
				disposables.Add(cancellationTokenSource);
				disposables.Add(cancellationTokenSource.Token.Register(() => completion.TrySetCanceled()));
			}
			else
			{
				disposables.Add(cancellationToken.Register(() => completion.TrySetCanceled()));
			}

			// Subscribes only after the cancellation hooks are registered. If a token is already
			// cancelled, Register runs the callback at once and the await throws without waiting
			// for a position.
			PositionChanged += OnPositionChanged;

			return await completion.Task;
		}
		finally
		{
			// Always unsubscribes, whether a position arrived or the wait was cancelled, so the
			// local handler does not leak.
			PositionChanged -= OnPositionChanged;
		}
	}

	public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default)
	{
		try
		{
			var dataProvider = await TryGetProvider(true, cancellationToken).ConfigureAwait(false);
			if (dataProvider == null)
				throw new GeoLocationsUnavailableException();

			await dataProvider.Enable(cancellationToken).ConfigureAwait(false);

			return true;
		}
		finally
		{
			// Runs even if building or enabling throws, so IsListening reflects the provider's
			// real state.
			UpdateIsListening();
		}
	}

	public override async Task<bool> StopListeningAsync()
	{
		// Passes create false, so stopping never builds a provider just to tear it down.
		var dataProvider = await TryGetProvider(false).ConfigureAwait(false);
		if (dataProvider == null)
			return true;

		await dataProvider.Disable().ConfigureAwait(false);
		await DisposeProvider().ConfigureAwait(false);

		return true;
	}

	private async Task DisposeProvider()
	{
		// Holds the same lock as TryGetProvider, so a dispose cannot interleave with a creation in
		// progress.
		await _lock.WaitAsync().ConfigureAwait(false);

		try
		{
			if (DataProvider != null)
				await DataProvider.DisposeAsync().ConfigureAwait(false);
			if (_activeNmeaProcessor != null)
			{
				_activeNmeaProcessor.GnssPositionReceived -= WhenPositionReceived;
				await _activeNmeaProcessor.DisposeAsync().ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			// Dispose failures are logged, not rethrown, so StopListeningAsync still completes.
			_loggerFactory.CreateLogger<DataProviderGeoLocator>().LogWarning(ex, "An error occurred while disposing the data provider.");
		}
		finally
		{
			// Cleared even after a failed dispose. The setter unsubscribes from the provider and
			// sets IsListening to false.
			DataProvider = null;
			_activeNmeaProcessor = null;

			_lock.Release();
		}
	}

	private async Task<IGnssDataProvider?> TryGetProvider(bool create, CancellationToken? cancellationToken = default)
	{
		await _lock.WaitAsync().ConfigureAwait(false);

		IGnssDataProvider? provider = null;

		try
		{
			if (DataProvider != null)
				return DataProvider;

			if (!create)
				return null;

			// A builder that throws or is cancelled propagates to the caller; the catch below
			// disposes any provider already built.
			provider = await _dataProviderBuilder.Invoke(cancellationToken ?? CancellationToken.None).ConfigureAwait(false);

			var nmeaProcessor = new NmeaProcessor(_loggerFactory.CreateLogger<NmeaProcessor>());
			// The provider's raw bytes are pushed straight into this processor. The processor's
			// positions flow to WhenPositionReceived and from there to PositionChanged.
			provider.DataReceived += (_, args) => nmeaProcessor.ProcessRawNmeaData(args);
			nmeaProcessor.GnssPositionReceived += WhenPositionReceived;

			// Wiring is finished before the provider is published, so no data arrives before the
			// processor is attached.
			DataProvider = provider;
			_activeNmeaProcessor = nmeaProcessor;

			return DataProvider;
		}
		catch
		{
			if (provider != null)
				await provider.TryDisposeAsync().ConfigureAwait(false);

			throw;
		}
		finally
		{
			_lock.Release();
		}
	}

	private void UpdateIsListening()
	{
		IsListening = DataProvider?.IsEnabled ?? false;
	}

	private void WhenDataProviderIsEnabledChanges(object? sender, EventArgs e)
	{
		UpdateIsListening();
	}

	private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
	{
		if (e.Position != null)
		{
			// Fills the provider name only when the processor left it unset.
			e.Position.PositionProviderName ??= ProviderName;
		}

		SetCurrentPosition(e);
	}
}
