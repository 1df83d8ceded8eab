/*
 * Collects positions from a geolocation session in the background and averages them once
 * collection ends. The constructor subscribes to PositionCaptured and starts a task that waits for
 * cancellation. Each captured position passes the optional filter and is appended atomically to an
 * immutable list. CompleteAveraging cancels that task, awaits it and returns the average computed
 * after the subscription is released. Dispose also cancels, but it sets the disposed flag first so
 * the task skips averaging, and it then disposes the session.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Gis.Devices;

namespace DorneBex.Gis.Positioning
{
    public sealed class GnssPositionAverager : IDisposable
    {
        private readonly Stopwatch _averageTimer;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly IGnssPositionFilter _filter;
        private readonly IGeoLocationSession _session;
        private GnssPosition _average;
        private Task _averagingTask;

        /// <summary>
        /// Flag holding 0 or 1, read and written only through Interlocked.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Replaced atomically with a new list on each add, so a list read from Positions never
        /// changes afterwards.
        /// </summary>
        private System.Collections.Immutable.ImmutableList<GnssPosition> _positions =
            System.Collections.Immutable.ImmutableList<GnssPosition>.Empty;

        public GnssPositionAverager( IGeoLocationSession session, IGnssPositionFilter filter = null )
        {
            _session = session;
            _filter = filter;
            _cancellationTokenSource = new CancellationTokenSource();
            _averageTimer = new Stopwatch();
            StartAveraging();
        }

        public TimeSpan ElapsedAveragingTime => _averageTimer.Elapsed;

        public System.Collections.Immutable.ImmutableList<GnssPosition> Positions => _positions;

        public void Dispose()
        {
            // Exchange returns the previous value, so only the first call proceeds.
            if( 1 == Interlocked.Exchange( ref _disposed, 1 ) )
                return;

            try
            {
                _cancellationTokenSource?.Cancel();
                // Waits at most one second; any exception here is swallowed by the empty catch.
                _averagingTask.Wait( TimeSpan.FromSeconds( 1 ) );
                _session.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null if no position was accepted, because _average is then never assigned.
        /// </summary>
        public async Task<GnssPosition> CompleteAveraging()
        {
            var averagingTask = _averagingTask;

            if( _cancellationTokenSource != null )
                await _cancellationTokenSource.CancelAsync();

            if( averagingTask != null )
                try
                {
                    await averagingTask.ConfigureAwait( false );
                }
                catch( OperationCanceledException )
                {
                }

            return _average;
        }

        private void AddPosition( GnssPosition position )
        {
            if( position == null )
                return;

            // Without a filter every non-null position counts as accepted.
            var filterResult = _filter?.Filter( position ) ?? GnssPositionFilterResult.Accepted;
            if( filterResult.Rejected )
                return;

            System.Collections.Immutable.ImmutableInterlocked.Update( ref _positions, p => p.Add( position ) );
        }

        private void StartAveraging()
        {
            _averageTimer.Restart();
            // The task's using block releases this subscription once cancellation is observed, so
            // no positions are added after that point.
            var captureSession = _session.PositionCaptured.Subscribe( AddPosition );
            _averagingTask = Task.Run( async () =>
            {
                using( captureSession )
                {
                    try
                    {
                        await _cancellationTokenSource.Token.AwaitCancelled().ConfigureAwait( false );
                    }
                    catch( OperationCanceledException )
                    {
                    }
                }

                _averageTimer.Stop();

                // CompareExchange with equal arguments acts as an atomic read of the disposed
                // flag.
                if( 1 == Interlocked.CompareExchange( ref _disposed, 1, 1 ) )
                    return;

                // An empty list leaves the average null.
                if( _positions.Count > 0 )
                    _average = GnssPosition.Average( _positions, true );
            } );
        }
    }
}
