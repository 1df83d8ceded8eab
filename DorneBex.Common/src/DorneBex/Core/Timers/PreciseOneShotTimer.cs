/*
 * A one-shot timer with no thread of its own. Start stores an absolute DueTime taken from the
 * provider's clock. A caller outside this class polls ResetIfElapsed, and when it returns true
 * that caller runs Callback. Every change of DueTime raises DueTimeChanged, so listeners learn of
 * each new or cleared due time.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Timers
{
    public class PreciseOneShotTimer : IPreciseOneShotTimer
    {
        public PreciseOneShotTimer(TimerCallback callback, ITimerProvider timerProvider,
            ILogger<PreciseOneShotTimer> logger)
        {
            _callback = callback;
            _timerProvider = timerProvider;
            _logger = logger;
        }

        public event EventHandler DueTimeChanged;

        public DateTime? DueTime
        {
            get => _dueTime;
            private set
            {
                // An unchanged value raises no event, so Stop on a timer that is already stopped
                // is silent.
                if (value == DueTime)
                {
                    return;
                }

                _dueTime = value;

                DueTimeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsRunning { get; private set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Schedules the callback dueTime from now; the provider's loop fires it.
        /// </summary>
        public void Start(TimeSpan dueTime)
        {
            IsRunning = true;
            // A second Start while running only moves the due time; the callback still fires once.
            DueTime = _timerProvider.Now + dueTime;
        }

        public void Stop()
        {
            IsRunning = false;
            DueTime = null;
        }

        /// <summary>
        /// Called by the provider after ResetIfElapsed returned true; a callback exception is logged.
        /// </summary>
        public void Callback()
        {
            // A Stop between ResetIfElapsed and this call makes the callback skip.
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;
            try
            {
                _callback(new TimerEventArgs(Timeout.InfiniteTimeSpan));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Precise one-shot timer callback failed");
            }
        }

        public bool ResetIfElapsed()
        {
            // A lifted comparison with a null DueTime is false, so a stopped or already fired
            // timer never reports elapsed. Clearing DueTime makes the next poll return false, so
            // the timer fires once.
            if (DueTime <= _timerProvider.Now)
            {
                DueTime = null;
                return true;
            }

            return false;
        }

        private readonly TimerCallback _callback;
        private readonly ILogger<PreciseOneShotTimer> _logger;
        private readonly ITimerProvider _timerProvider;
        private DateTime? _dueTime;
    }
}
