/*
 * Wraps another geolocation manager and passes nearly every member straight through to it. The
 * exception is PositionChanged, which this class re-raises itself after reprojecting each incoming
 * position into a target spatial reference. The constructor subscribes to the wrapped manager's
 * PositionChanged, and Dispose removes that subscription. For each arriving position,
 * TransformPosition works out the source SRID, converts the position in place through
 * SpatialReferenceServices and keeps the prior coordinates, and then the same event args go to
 * this object's own subscribers. A failed conversion is logged and reported through
 * TransformFailed, and the untransformed position is still forwarded.
 */
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace DorneBex.Gis.Devices
{
    public class SpatialCoordinateTransformGeolocationManagerDecorator 
        : IGeolocationManager, IDisposable
    {
        /// <summary>
        /// Every pass-through member below delegates to this wrapped manager.
        /// </summary>
        private readonly IGeolocationManager _geolocationManager;
        public SpatialCoordinateTransformGeolocationManagerDecorator(IGeolocationManager geolocationManager
            , ISpatialReferenceDirectory spatialReferenceDirectory
            , ILoggerFactory loggerFactory)
        {
            _geolocationManager = geolocationManager;
            // This handler stays attached until Dispose runs. Until then the wrapped manager holds
            // a reference to this decorator and keeps invoking its transformation.
            _geolocationManager.PositionChanged += OnPositionChanged;
            // SpatialServices supplies the SourceSrid fallback and the TargetSrid that
            // TransformPosition reads.
            SpatialServices = new SpatialReferenceServices(spatialReferenceDirectory
                , loggerFactory.CreateLogger("TransformGeoLocator"));
            Logger = loggerFactory.CreateLogger<SpatialCoordinateTransformGeolocationManagerDecorator>();
        }

        protected ILogger Logger { get; }
        public SpatialReferenceServices SpatialServices { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsListening => _geolocationManager.IsListening;

        /// <summary>
        /// Handlers are attached directly to the wrapped manager, so this decorator neither sees
        /// nor re-raises these events.
        /// </summary>
        public event EventHandler IsListeningChanged
        {
            add => _geolocationManager.IsListeningChanged += value;
            remove => _geolocationManager.IsListeningChanged -= value;
        }
        public GnssPosition LastReceivedPosition => _geolocationManager.LastReceivedPosition;
        public string ProviderName => _geolocationManager.ProviderName;

        public Task<GnssPosition> GetLastKnownLocationAsync()
        {
            return _geolocationManager.GetLastKnownLocationAsync();
        }
        public Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout = null, CancellationToken token = default)
        {
            return _geolocationManager.GetPositionAsync(timeout, token);
        }
        /// <summary>
        /// Of all the events here, only this one and TransformFailed are raised by this class, with
        /// this decorator as sender, after TransformPosition has run.
        /// </summary>
        public event EventHandler<GnssPositionReceivedEventArgs>? PositionChanged;
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken cancellationToken = default )
        {
            return _geolocationManager.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
        }
        public Task<bool> StopListeningAsync()
        {
            return _geolocationManager.StopListeningAsync();
        }

        public IGeoLocator? CurrentProvider => _geolocationManager.CurrentProvider;
        public bool IsUserDisconnect { get => _geolocationManager.IsUserDisconnect; 
            set => _geolocationManager.IsUserDisconnect = value; }
        public IReadOnlyList<IGeoLocator> LastDetectedProviders => _geolocationManager.LastDetectedProviders;
        public event EventHandler CurrentProviderChanged
        {
            add => _geolocationManager.CurrentProviderChanged += value;
            remove => _geolocationManager.CurrentProviderChanged -= value;
        }
        public Task<IReadOnlyList<IGeoLocator>?> DetectAvailableProviders(CancellationToken cancellationToken)
        {
            return _geolocationManager.DetectAvailableProviders(cancellationToken);
        }
        public Task EnableProvider(IGeoLocator locator) => _geolocationManager.EnableProvider(locator);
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
        public Task<IGeoLocationSession> StartCaptureSession() => _geolocationManager.StartCaptureSession();
        public Task<IGeoLocationSession> StartNavigationSession() => _geolocationManager.StartNavigationSession();

        public event EventHandler<SpatialTransformationFailedEventArgs>? TransformFailed;

        /// <summary>
        /// Only the subscription is released. The wrapped manager itself is not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _geolocationManager.PositionChanged -= OnPositionChanged;
            }
        }
        /// <summary>
        /// As an async void handler, it returns control to the wrapped manager's raise at the first
        /// await that does not finish synchronously, so subscribers may be notified later.
        /// Exceptions thrown here do not reach the code that raised the event.
        /// </summary>
        protected async void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
        {
            // The transformation changes e.Position in place, so it is awaited first to make
            // subscribers see the converted coordinates.
            await TransformPosition(e);
            RaisePositionChanged(e);
        }
        protected void RaisePositionChanged(GnssPositionReceivedEventArgs e)
        {
            this.PositionChanged?.Invoke(this, e);
        }

        protected virtual async Task TransformPosition(GnssPositionReceivedEventArgs e)
        {
            // No position, or a TargetSrid of 0, means no transformation is attempted and the
            // event is forwarded unchanged.
            if(null != e.Position
                && SpatialServices.TargetSrid != 0)
            {
                // The position's own Srid takes precedence. For example, a null Srid with
                // SpatialServices.SourceSrid 200 yields 200, while an Srid of 300 yields 300
                // whatever the fallback is.
                var sourceSrid = (int?)e.Position?.Srid ?? SpatialServices.SourceSrid;
                if (sourceSrid != 0)
                {
                    var position = e.Position;
                    if (position is not null)
                    {
                        // The first recorded source reference is kept; later passes do not
                        // overwrite it.
                        if (position.SourceSrid is null)
                        {
                            position.SourceSrid = sourceSrid;
                        }
                    }
                }
                // For example, source 200 with target 200 skips the conversion, as does a source
                // of 0.
                if (sourceSrid != SpatialServices.TargetSrid 
                    && sourceSrid != 0
                    && SpatialServices.TargetSrid != 0)
                {
                    try
                    {
                        // This snapshot is taken before the in-place transform so a change can be
                        // detected and the old coordinates preserved.
                        var oldValue = e.Position.ToXyz();
                        await SpatialServices.Transform(sourceSrid, SpatialServices.TargetSrid, e.Position)
                            .ConfigureAwait(false);
                        var newValue = e.Position.ToXyz();
                        // If the transform leaves the coordinates identical, Srid and Original
                        // stay as they were, even though the target SRID differs.
                        if (oldValue != newValue)
                        {
                            Logger.LogTrace("Transformed coordinate from {fromSrid}:{0} to {toSrid}:{1}"
                                , sourceSrid,
                                oldValue,
                                SpatialServices.TargetSrid,
                                newValue);
                            // Original holds the coordinates from before the first transformation,
                            // even if the same position is transformed again.
                            if(e.Position.Original is null) e.Position.Original = oldValue;
                            e.Position.Srid = SpatialServices.TargetSrid;
                        }

                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Failed to transform geolocation coordinate from from {0} to {1}"
                            , sourceSrid, SpatialServices.TargetSrid);
                        // Handlers receive the same event args plus both SRIDs. The position may
                        // be left unconverted, and OnPositionChanged still forwards it afterwards.
                        TransformFailed?.Invoke(this, new SpatialTransformationFailedEventArgs(e, sourceSrid, SpatialServices.TargetSrid));
                    }
                }
            }

        }

    }

}
