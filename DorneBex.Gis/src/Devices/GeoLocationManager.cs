/*
 * Presents whichever IGeoLocator is currently selected as one locator: location calls are
 * forwarded to CurrentProvider, and its PositionChanged and IsListeningChanged events are raised
 * again from this object. The CurrentProvider setter moves those event subscriptions between
 * providers, and UpdateIsListening copies the provider's listening state into IsListening. The
 * IsListening setter hooks the receiver's NTRIP controller so that a background capture session
 * stays open while NTRIP is connected. Provider detection runs through a fresh ProviderCollection
 * on each call, and that collection raises the detected, updated and removed events back on the
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using AsyncAwaitBestPractices;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using DorneBex.Gis.Ntrip;
using System.Reactive.Subjects;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Devices;

namespace DorneBex.Gis.Devices
{
	public class GeoLocationManager : IGeolocationManager, IGeoLocator, IGeoLocationSessionProvider, IAsyncDisposable
	{
		/// <summary>
		/// Only assigned through the CurrentProvider setter, so event subscriptions are always
		/// removed from the old provider before being added to the new one.
		/// </summary>
		IGeoLocator _currentProvider;
		bool _isListening = false;
		/// <summary>
		/// Minimum time and distance from the last StartListeningAsync that the provider accepted;
		/// it stays null until one succeeds and is not cleared by StopListeningAsync.
		/// </summary>
		protected (TimeSpan TimeSpan, double MinimumDistance)? ListenConfig;
		/// <summary>
		/// Background capture session held open while NTRIP is connected; it is replaced on every
		/// reconnect and disposed on disconnect or when listening ends.
		/// </summary>
		IGeoLocationSession? _ntripSession;

		#region Constructor

		public GeoLocationManager(ILogger<GeoLocationManager> logger)
		{
			Logger = logger;
		}

		/// <summary>
		/// Creates the GeoLocationSession with a logger factory
		/// </summary>
		/// <param name="loggerFactory">Optional Logger factory</param>
		public GeoLocationManager(ILoggerFactory loggerFactory)
		{
			Logger = loggerFactory.CreateLogger(GetType());
		}

		#endregion

		#region IAsyncDisposable

		public async ValueTask DisposeAsync()
		{
			await DisposeAsync(true).ConfigureAwait(false);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Disposes of the GeoLocationSession asynchronously.
		/// </summary>
		/// <param name="disposing">Whether dispose is being called from the IAsyncDisposable implementation or from a base class.</param>
		protected virtual async ValueTask DisposeAsync(bool disposing)
		{
			// Stopping listening also runs the IsListening setter, which detaches the NTRIP
			// handler and disposes any background session.
			if (disposing)
			{
				await StopListeningAsync().ConfigureAwait(false);
			}
		}

		#endregion

		public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
		{
			return CurrentProvider.GetPositionAsync(timeout, cancellationToken);
		}

		public bool IsListening
		{
			get => _isListening;
			// Acts only on real transitions, so the NTRIP handler is attached once per listening
			// period; IsListeningChanged is raised after the NTRIP hook-up or teardown has
			// finished.
			private set
			{
				if (_isListening != value)
				{
					_isListening = value;
					if (value)
					{
						if (CurrentProvider is IGnssReceiverGeoLocator gnss)
						{
							// The handler is attached only when the receiver reports NTRIP support
							// and has a controller; other providers never get a background session
							// from this manager.
							if ((gnss.Receiver?.SupportsNtrip ?? false) && (gnss.Receiver.NtripController != null))
							{
								gnss.Receiver.NtripController.ConnectionStateChanged += OnNtripConnectionStateChanged;
							}
						}
					}
					else
					{
						if (CurrentProvider is IGnssReceiverGeoLocator gnss)
						{
							if ((gnss.Receiver?.SupportsNtrip ?? false) && (gnss.Receiver.NtripController != null))
							{
								gnss.Receiver.NtripController.ConnectionStateChanged -= OnNtripConnectionStateChanged;
							}
						}
						// A background session can outlive the NTRIP connection if listening stops
						// first, so it is closed here as well.
						if (_ntripSession != null)
						{
							_ntripSession?.Dispose();
							_ntripSession = null;
							Logger.LogInformation("Disposed NTRIP session after GNSS disconnect");
						}
					}
					IsListeningChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		public event EventHandler? IsListeningChanged;

		public event EventHandler<GnssPositionReceivedEventArgs>? PositionChanged;

		public Task<GnssPosition> GetLastKnownLocationAsync()
		{
			return CurrentProvider.GetLastKnownLocationAsync();
		}

		/// <summary>
		/// Throws InvalidOperationException when no provider has been selected, before anything is
		/// forwarded.
		/// </summary>
		public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default)
		{
			if (CurrentProvider == null)
			{
				throw new InvalidOperationException("A location provider has not been selected");
			}
			try
			{
				var result = await CurrentProvider.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
				if (result)
				{
					/* Save the listening arguments; this allows us to rehook-up listening
					 * if the user reconnect (s) a GNSS device.
					 */
					ListenConfig = (minimumTime, minimumDistance);
				}
				// Cleared whether or not the provider accepted the request.
				IsUserDisconnect = false;
				return result;
			}
			finally
			{
				// Runs even when the provider throws, so IsListening always ends up matching the
				// provider's own state.
				UpdateIsListening();
			}
		}

		public async Task<bool> StopListeningAsync()
		{
			try
			{
				if (CurrentProvider == null)
				{
					// With no provider there is nothing to stop, so this counts as success.
					return true;
				}
				var result = await CurrentProvider.StopListeningAsync();
				if (result)
				{
					// An event with a null position tells subscribers there is no current fix any
					// more.
					RaisePositionChanged(new GnssPositionReceivedEventArgs(null));
				}
				return result;
			}
			finally
			{
				UpdateIsListening();
			}
		}

		public string? ProviderName => CurrentProvider?.ProviderName;

		public GnssPosition? LastReceivedPosition => CurrentProvider?.LastReceivedPosition;

		public IGeoLocator? CurrentProvider
		{
			get => _currentProvider;
			protected set
			{
				// Compared by reference, so assigning the same instance raises no event and leaves
				// subscriptions as they are.
				if (!ReferenceEquals(_currentProvider, value))
				{
					if (_currentProvider != null)
					{
						_currentProvider.PositionChanged -= OnCurrentProviderPositionChanged;
						_currentProvider.IsListeningChanged -= OnCurrentProviderListeningChanged;
					}
					_currentProvider = value;
					if (_currentProvider != null)
					{
						_currentProvider.PositionChanged += OnCurrentProviderPositionChanged;
						_currentProvider.IsListeningChanged += OnCurrentProviderListeningChanged;
					}
					// CurrentProviderChanged fires before IsListening is synced, so its handlers
					// may still see the previous listening value.
					RaiseCurrentProviderChanged();
					UpdateIsListening();
				}
			}
		}

		/// <summary>
		/// Declared async void as an event handler, so every failure is caught and logged here
		/// rather than thrown to the NTRIP controller.
		/// </summary>
		async void OnNtripConnectionStateChanged(object? sender, NtripConnectionStateChangedEventArgs e)
		{
			// Starts capture session self-restarts when restablishing connection
			if (e.NewState == NtripConnectionState.Connected)
			{
				try
				{
					Logger.LogInformation("Starting background capture session to maintain NTRIP connection");
					// Any earlier session is disposed first so that no more than one background
					// session is ever open.
					if (_ntripSession != null)
					{
						Logger.LogWarning("Previous NTRIP session existed");
						_ntripSession?.Dispose();
					}
					_ntripSession = await StartCaptureSession();
				}
				catch (Exception e2)
				{
					Logger.LogError(e2, "Failed to start background session for NTRIP use");
				}
			}
			else
			{
				// Every state other than Connected ends the background session.
				if (_ntripSession != null)
				{
					Logger.LogInformation("Stopping background capture session for NTRIP connection");
					_ntripSession?.Dispose();
					_ntripSession = null;
				}
			}
		}

		/// <summary>
		/// Stays null until DetectAvailableProviders has finished once.
		/// </summary>
		public IReadOnlyList<IGeoLocator> LastDetectedProviders { get; private set; }

		/// <summary>
		/// Detects available providers
		/// </summary>
		/// <param name="cancellationToken">Cancellation token</param>
		public async Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
		{
			Logger.LogInformation("Detecting available GNSS location providers");
			// A new collection is used on each call, so every provider found raises
			// ProviderDetected again rather than ProviderUpdated.
			var providerCollection = new ProviderCollection(this);
			await DetectAvailableProviders(providerCollection, cancellationToken);
			var list = providerCollection.DetectedProviders.ToList();
			LastDetectedProviders = list;
			return list;
		}

		/// <summary>
		/// Stops the previous provider if it is listening and differs from the new one. Passing
		/// null clears the selection after stopping the old provider.
		/// </summary>
		public virtual async Task EnableProvider(IGeoLocator locator)
		{
			if (CurrentProvider != null)
			{
				if (!ReferenceEquals(CurrentProvider, locator))
				{
					if (CurrentProvider.IsListening)
					{
						Logger.LogWarning("Previous provider ({0}) was enabled when {1} was set to current",
							CurrentProvider.ProviderName, locator?.ProviderName);
						await CurrentProvider.StopListeningAsync()
							.ConfigureAwait(false);
					}
				}
			}
			CurrentProvider = locator;
		}

		public event EventHandler? CurrentProviderChanged;

		public event EventHandler<ProviderEventArgs>? ProviderDetected;
		public event EventHandler<ProviderEventArgs>? ProviderUpdated;
		public event EventHandler<ProviderEventArgs>? ProviderRemoved;

		public bool IsUserDisconnect { get; set; }

		public virtual async Task<IGeoLocationSession> StartCaptureSession()
		{
			if (CurrentProvider is IGeoLocationSessionProvider gnssSessionProvider)
			{
				return await gnssSessionProvider.StartCaptureSession().ConfigureAwait(false);
			}
			// The passthrough session wraps the manager itself, so it keeps following whichever
			// provider is current.
			return new PassthroughGeoLocationSession(this);
		}

		public virtual async Task<IGeoLocationSession> StartNavigationSession()
		{
			if (CurrentProvider is IGeoLocationSessionProvider gnssSessionProvider)
			{
				return await gnssSessionProvider.StartNavigationSession().ConfigureAwait(false);
			}
			return new PassthroughGeoLocationSession(this);
		}

		protected virtual Task DetectAvailableProviders(ProviderCollection providerCollection, CancellationToken cancellationToken)
		{
			// The base detection reports only the provider already selected; overrides can add
			// more through the collection.
			if (CurrentProvider != null)
			{
				providerCollection.AddProvider(CurrentProvider);
			}
			return Task.CompletedTask;
		}

		protected virtual void RaiseCurrentProviderChanged()
		{
			CurrentProviderChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void RaisePositionChanged(GnssPositionReceivedEventArgs e)
		{
			PositionChanged?.Invoke(this, e);
		}

		void OnCurrentProviderListeningChanged(object? sender, EventArgs e)
		{
			UpdateIsListening();
		}

		void OnCurrentProviderPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
		{
			// For example, a position tagged "Android Internal" coming from provider "Android
			// Internal GNSS" is renamed, because 21 characters are more than 16; a longer name
			// already on the position is kept. The position object is changed in place.
			if (e.Position != null)
			{
				if (e.Position.PositionProviderName == null)
				{
					e.Position.PositionProviderName = ProviderName;
				}
				// Normalize position's provider name
				// If the current provider's name is longer than the one on the position
				// update the position's provider name to the current one
				// e.g. "Android Internal GNSS" starts with "Android Internal"...
				else if (e.Position.PositionProviderName!=ProviderName)
				{
					if (ProviderName?.Length > e.Position.PositionProviderName.Length)
					{
						e.Position.PositionProviderName = ProviderName;
					}
				}
			}
			RaisePositionChanged(e);
		}

		protected sealed class ProviderCollection
		{
			readonly GeoLocationManager _geoLocationManager;
			readonly System.Collections.Concurrent.ConcurrentDictionary<string, IGeoLocator> _providers =
				new System.Collections.Concurrent.ConcurrentDictionary<string, IGeoLocator>();

			public ProviderCollection(GeoLocationManager geoLocationManager)
			{
				_geoLocationManager = geoLocationManager;
			}

			public IEnumerable<IGeoLocator> DetectedProviders => _providers.Values;

			public void AddProvider(IGeoLocator geoLocator)
			{
				var key = GetKey(geoLocator);
				bool updated = false;
				bool existed = false;
				// The update delegate runs only when the key already exists; it marks an update
				// only when a different instance replaces the stored one.
				_providers.AddOrUpdate(key, geoLocator, (key, locator) =>
				{
					existed = true;
					updated = !ReferenceEquals(locator, geoLocator);
					return geoLocator;
				});
				// Re-adding the same instance raises no event at all.
				if (updated)
				{
					_geoLocationManager.RaiseProviderUpdated(new ProviderEventArgs(geoLocator));
				}
				else if (!existed)
				{
					_geoLocationManager.RaiseProviderDetected(new ProviderEventArgs(geoLocator));
				}
			}

			public void RemoveProvider(IGeoLocator geoLocator)
			{
				var key = GetKey(geoLocator);

				if (_providers.TryRemove(key, out _))
				{
					_geoLocationManager.RaiseProviderRemoved(new ProviderEventArgs(geoLocator));
				}
			}

			string GetKey(IGeoLocator geoLocator)
			{
				// The device id wins over the name, so two ports with the same provider name are
				// kept as separate entries.
				if (geoLocator is IPortInfoGeoLocator iPortInfo)
				{
					if (iPortInfo.PortInfo.DeviceId != null)
					{
						return iPortInfo.PortInfo.DeviceId;
					}
				}
				// A locator with neither a device id nor a name cannot be keyed and throws.
				return geoLocator.ProviderName ?? throw new ArgumentNullException("GeoLocator must have a name");
			}
		}

		void RaiseProviderDetected(ProviderEventArgs e)
		{
			ProviderDetected?.Invoke(this, e);
		}

		void RaiseProviderRemoved(ProviderEventArgs e)
		{
			ProviderRemoved?.Invoke(this, e);
		}

		void RaiseProviderUpdated(ProviderEventArgs e)
		{
			ProviderUpdated?.Invoke(this, e);
		}

		void UpdateIsListening()
		{
			// With no provider selected, the manager reports that it is not listening.
			IsListening = CurrentProvider?.IsListening ?? false;
		}

		protected ILogger Logger { get; }
	}
}
