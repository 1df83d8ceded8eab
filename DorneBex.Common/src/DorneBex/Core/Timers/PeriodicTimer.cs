/*
 * Runs a callback every Period on a background loop built on System.Threading.PeriodicTimer. A
 * one-slot semaphore serializes Start and Stop. Start creates a fresh cancellation source, sets
 * the inner timer's period and launches RunTimer. Stop sets the inner period to infinite, cancels
 * the token and awaits the loop. Each tick calls the callback and logs any exception so the loop
 * keeps running. A manual-reset event is reset at the start of Stop and set at its end, which lets
 * synchronous Dispose wait for a stop in progress.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Timers
{
    public class PeriodicTimer : IPeriodicTimer
    {
        public PeriodicTimer(TimerCallback callback, TimeSpan period, ILogger logger)
        {
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));

            _period = period;

            _logger = logger;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();
            GC.SuppressFinalize(this);
        }

        public bool IsRunning { get; private set; }

        public TaskCompletionSource<bool>? TimerTaskCompletionSource { get; private set; }

        public async Task Start()
        {
            await _startStopLock.WaitAsync();

            try
            {
                if (IsRunning)
                {
                    return;
                }

                // A new source is needed because Stop may already have cancelled the old one, and
                // a cancelled token would end the new loop at once.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();

                if (_timerTask != null)
                {
                    await Stop();
                }

                // The inner timer is created with an infinite period, so it does not tick until
                // this sets a real one.
                SyncPeriod();

                TimerTaskCompletionSource =
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                _timerTask = RunTimer();

                IsRunning = true;
            }
            finally
            {
                _startStopLock.Release();
            }
        }

        public async Task Stop()
        {
            await _startStopLock.WaitAsync();

            try
            {
                if (_timerTask is null)
                {
                    return;
                }

                // Reset before the loop ends so a concurrent synchronous Dispose blocks in Wait
                // until the Set at the end of this method.
                _stopManualResetEvent.Reset();

                IsRunning = false;

                StopTimer();
                _cancellationTokenSource.Cancel();

                // Stop returns only after any callback in progress has finished. WaitForTick turns
                // the cancellation into a normal exit, so this await does not throw for it.
                await _timerTask;

                _timerTask = null;

                _stopManualResetEvent.Set();
            }
            finally
            {
                _startStopLock.Release();
            }
        }

        private void StopTimer()
        {
            _timer.Period = Timeout.InfiniteTimeSpan;
        }

        private void SyncPeriod()
        {
            _timer.Period = Period;
        }

        public TimeSpan Period
        {
            get => _period;
            set
            {
                // An unchanged value returns early, so the inner timer is only touched on a real
                // change.
                if (value == Period)
                {
                    return;
                }

                _period = value;

                // While stopped, the new value is only stored, and the next Start applies it.
                if (IsRunning)
                {
                    // set the timers period if running
                    SyncPeriod();
                }
            }
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            Stop();

            _stopManualResetEvent.Wait();

            _stopManualResetEvent?.Dispose();

            _timer?.Dispose();

            _cancellationTokenSource?.Dispose();
        }

        private async ValueTask DisposeAsyncCore()
        {
            await Stop();

            _stopManualResetEvent?.Dispose();

            _timer.Dispose();

            _cancellationTokenSource.Dispose();
        }

        private async ValueTask<bool> WaitForTick(CancellationToken token)
        {
            try
            {
                // WaitForNextTickAsync also returns false once the inner timer is disposed, which
                // ends the loop as well.
                return await _timer.WaitForNextTickAsync(token);
            }
            catch (OperationCanceledException)
            {
                // Stop cancels the token: the loop ends instead of faulting the awaited task.
                return false;
            }
        }

        private async Task RunTimer()
        {
            while (await WaitForTick(_cancellationTokenSource.Token))
            {
                try
                {
                    // Each tick reads Period now, so a change made through the setter shows in the
                    // next callback's arguments.
                    _callback(new TimerEventArgs(Period));
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "");
                }
            }
        }

        private readonly TimerCallback _callback;
        private readonly ILogger _logger;
        private readonly SemaphoreSlim _startStopLock = new(1, 1);
        /// <summary>
        /// Starts in the set state, so a Dispose with no Stop in progress does not block.
        /// </summary>
        private readonly ManualResetEventSlim _stopManualResetEvent = new(true);
        private readonly System.Threading.PeriodicTimer _timer = new(Timeout.InfiniteTimeSpan);
        private CancellationTokenSource _cancellationTokenSource = new();
        private TimeSpan _period;
        private Task _timerTask;
    }
}
