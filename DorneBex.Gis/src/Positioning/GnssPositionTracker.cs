using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Properties;
using DorneBex.Gis.Units;

namespace DorneBex.Gis.Positioning
{
    /// <summary>
    ///     Watches for position changes from a <see cref="IGnssDevice" />, using rules for when
    ///     a point is allowed to be added to the track.
    /// </summary>
    /// <remarks>
    ///     This is used to automatically add positions to a track.  It watches position changes from the
    ///     gnss device.  Using various criteria (see rules, and the other properties of this class), it
    ///     determines which positions are suitable to be added to the track.  When one of these changes is
    ///     received, <see cref="TrackListChanged" /> is raised, where the added position is added to the
    ///     track.
    /// </remarks>
    public class GnssPositionTracker
    {
        /// <summary>
        /// The default minimum spacing between track points is 3 units of GeoDistance.
        /// </summary>
        private static readonly GeoDistance? DefaultMinimumDistance = new GeoDistance( 3 );

        private readonly IGnssDevice _gnssDevice;

        /// <summary>
        /// Holds at most the last two accepted points, with the oldest first, so that the course
        /// can be checked.
        /// </summary>
        private readonly Queue<GnssPosition> _lastTrackPositions = new Queue<GnssPosition>();
        private readonly object _locker = new object();

        private Timer _activityTimer;

        private GnssPosition _lastReceived;
        private GeoDistance? _minimumDistance;

        private double? _pdopThreshold;

        /// <summary>
        /// Squared tolerance ratio; 1.05² corresponds to a RouteAccuracy of 0.95.
        /// </summary>
        private double _tolerance = Math.Pow( 1.05, 2 );

        /// <summary>
        /// Watches for position changes from a <see cref="IGnssDevice"/>, using rules for when
        /// a point is allowed to be added to the track.
        /// </summary>
        /// <param name="device">
        /// The gnss device to watch.
        /// </param>
        public GnssPositionTracker( IGnssDevice device )
        {
            MinimumTime = new TimeSpan( 0, 0, 10 );
            if( device == null )
                throw new ArgumentNullException( "device" );

            _gnssDevice = device;
            _gnssDevice.GnssPositionReceived += WhenPositionIsReceived;
            _minimumDistance = DefaultMinimumDistance;
        }

        /// <summary>
        /// Returns the most recently accepted point, which is the tail of the queue.
        /// </summary>
        public GnssPosition LastTrackPosition => _lastTrackPositions.Count > 0
            ? _lastTrackPositions.ElementAt( _lastTrackPositions.Count - 1 )
            : null;

        public GeoDistance? MinimumDistance
        {
            get => _minimumDistance;
            set
            {
                if( (value != null) && (value.Value.Meters < 0) )
                    throw new ArgumentException( Resources.TheMinimumDistanceCannotBeNegative );

                _minimumDistance = value;
            }
        }

        public TimeSpan? MinimumTime { get; set; }

        public double? PdopThreshold
        {
            get => _pdopThreshold;
            set
            {
                if( value != null && value < 0 )
                    throw new ArgumentException( Resources.ThePdopThresholdCannotBeNegative );

                _pdopThreshold = value;
            }
        }

        public bool PreventBacklightDim { get; set; }

        public bool PreventDeviceSuspend { get; set; }

        public double RouteAccuracy
        {
            // Inverse of the setter; for example a tolerance of 1.1025 gives 2 − 1.05 = 0.95.
            get => 2.0 - Math.Sqrt( _tolerance );
            set
            {
                if( (value < 0.0) || (value > 1.0) )
                    throw new ArgumentException( @"RouteAccuracy must be a double between 0.0 and 1.0" );

                // An accuracy of 1.0 gives a tolerance of 1, so no point is dropped as collinear;
                // an accuracy of 0.0 gives 4, which drops the most points.
                _tolerance = Math.Pow( 2.0 - value, 2 );
            }
        }

        internal int ThrownPoints { get; private set; }

        /// <summary>
        /// Starts getting positions from the Device.
        /// </summary>
        public async Task Start()
        {
            await _gnssDevice.Enable();
            // The timer also serves as the running flag, because positions are ignored while it is
            // null.
            _activityTimer = new Timer( WhenActivityTimerTicks, null, 50000, 50000 );
        }

        public event EventHandler<GnssPositionStatusChangedEventArgs> StatusChanged
        {
            add => _gnssDevice.GnssPositionStatusChanged += value;
            remove => _gnssDevice.GnssPositionStatusChanged -= value;
        }

        /// <summary>
        /// Stops getting positions yielding control to the system.
        /// </summary>
        /// <remarks>
        /// A final position will still be sent from the device.  It will be sent even if it does not fit criteria to be added to the track.
        /// </remarks>
        /// <example>
        /// Use like this in a form:
        /// <code>
        /// private void closingDialog( CancelEventArgs e )
        /// {
        ///   myObject.Stop();
        /// }
        /// </code>
        /// </example>
        public void Stop()
        {
            // Adds the last received fix on stop when it is not already the track tail and has a
            // 2D or 3D fix, even if it failed the spacing rules.
            if( _lastReceived != null )
                lock( _locker )
                {
                    var numberOfPoints = _lastTrackPositions.Count;
                    if( numberOfPoints > 0 &&
                        (_lastReceived != LastTrackPosition) &&
                        CanAddPointIfFixIsGood( _lastReceived.FixType ) )
                    {
                        // This balances the ThrownPoints count, which was incremented when this
                        // point was rejected earlier.
                        --ThrownPoints;
                        RaiseTrackListChanged( _lastReceived );
                    }
                }

            _lastReceived = null;
            if( _activityTimer != null )
            {
                _activityTimer.Dispose();
                _activityTimer = null;
            }
        }

        /// <summary>
        /// Event raised when the list of track positions changes.
        /// </summary>
        /// <remarks>
        /// When a position is received from the device, this object evaluates the points using certain critera (see rules, and the properties of this class).  If this object determines a position that is suitable for the track, this event runs.  This event contains the suitable position that can be added to the track.
        /// </remarks>
        /// <example>
        /// Use like this in a form:
        /// <code>
        /// private void MyTrackListChangedHandler(object sender, TrackListChangedEventArgs e){
        ///   myListBox.Items.Add(e.Added);
        /// }
        /// </code>
        /// </example>
        public event EventHandler<TrackListChangedEventArgs> TrackListChanged;

        protected void RaiseTrackListChanged( GnssPosition lastPosition )
        {
            var handler = TrackListChanged;
            handler?.Invoke( this, new TrackListChangedEventArgs( lastPosition ) );
        }

        /// <summary>
        /// Only 2D and 3D fixes are eligible for the track.
        /// </summary>
        private bool CanAddPointIfFixIsGood( FixType fixType )
        {
            var fixIsGood = false;
            switch( fixType )
            {
                case FixType.TwoDimensional:
                    fixIsGood = true;
                    break;
                case FixType.ThreeDimensional:
                    fixIsGood = true;
                    break;
            }

            return fixIsGood;
        }

        private double SquareDistance( double x, double y )
        {
            return (x * x + y * y);
        }

        private void WhenActivityTimerTicks( object state )
        {
        }

        private void WhenPositionIsReceived( object sender, GnssPositionReceivedEventArgs e )
        {
            // Positions received before Start or after Stop are ignored.
            if( _activityTimer == null )
                return;

            if( e.Position == null )
                return;

            // Recorded before any filtering, so that Stop can add the latest fix.
            var position = _lastReceived = e.Position;

            if( !CanAddPointIfFixIsGood( position.FixType ) )
                return;

            lock( _locker )
            {
                var itemsInQueue = _lastTrackPositions.Count;
                // The first point is always accepted; the rules below apply only once a point
                // exists.
                if( itemsInQueue >= 1 )
                {
                    // Fixes without a PDOP value pass the threshold check.
                    if( (PdopThreshold != null) && ((position.Accuracy.PositionalDilution != null) &&
                                                    (position.Accuracy.PositionalDilution > PdopThreshold)) )
                    {
                        ++ThrownPoints;
                        return;
                    }

                    var deltaTime = (position.TimeStamp - LastTrackPosition.TimeStamp);
                    if( MinimumTime != null && (deltaTime < MinimumTime) )
                    {
                        ++ThrownPoints;
                        return;
                    }

                    var distanceToLastPosition = position.DistanceTo( LastTrackPosition );

                    if( _minimumDistance != null && (distanceToLastPosition < _minimumDistance) )
                    {
                        // Because the routing method (below) looks at the projection of the current point onto the line
                        // formed by the two last points, any point that MIGHT be close to the line, remotely, is eligible
                        // for being a projection.  This means that, between two points that are close together, another
                        // point that IS in the minimum distance bucket, all of a sudden is eligible for being PROJECTED.
                        // 
                        // Check minimum distance first and bail
                        ++ThrownPoints;
                        return;
                    }

                    if( itemsInQueue >= 2 )
                    {
                        // Index 0 is the older point, so this is the point before
                        // LastTrackPosition.
                        var lastButOnePosition = _lastTrackPositions.ElementAt( 0 );

                        var xDist = (position.Latitude - lastButOnePosition.Latitude);
                        var yDist = (position.Longitude - lastButOnePosition.Longitude);
                        var tofc = SquareDistance( xDist, yDist );

                        var xDistProjection = (LastTrackPosition.Latitude - position.Latitude);
                        var yDistProjection = (LastTrackPosition.Longitude - position.Longitude);
                        var trueF = SquareDistance( xDistProjection, yDistProjection );

                        var previousTrueCourse = tofc + trueF;

                        // Drops the point when the two squared legs are close to the direct
                        // squared distance, which would mean the previous point lies near the
                        // line. The Epsilon check prevents division by zero.
                        if( (Math.Abs( tofc ) > double.Epsilon) && (previousTrueCourse >= tofc) &&
                            ((previousTrueCourse / tofc) < _tolerance) )
                        {
                            ++ThrownPoints;
                            return;
                        }
                    }
                }
            }

            // Enqueueing and dequeuing happen outside the lock, and the queue is kept at two
            // entries.
            _lastTrackPositions.Enqueue( position );
            if( _lastTrackPositions.Count > 2 )
                _lastTrackPositions.Dequeue();

            RaiseTrackListChanged( position );
        }
    }
}
