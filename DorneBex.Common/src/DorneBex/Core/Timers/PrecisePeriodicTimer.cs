/*
 * A periodic timer driven by an outside poller, in the same way as the one-shot version.
 * ResetIfElapsed clears DueTime and computes the next due time, and Callback installs that time
 * and then runs the callback. Because the two steps are split, the timer is re-armed only when
 * Callback runs while IsRunning is true.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Timers
{
    public class PrecisePeriodicTimer : IPrecisePeriodicTimer
    {
        public PrecisePeriodicTimer(TimerCallback callback, TimeSpan period, ITimerProvider timerProvider,
            ILogger<PrecisePeriodicTimer> logger)
        {
            _callback = callback;
            _period = period;
            _timerProvider = timerProvider;
            _logger = logger;
        }

        public event EventHandler DueTimeChanged;

        public DateTime? DueTime
        {
            get => _dueTime;
            private set
            {
                if (value == DueTime)
                {
                    return;
                }

                _dueTime = value;

                DueTimeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsRunning { get; private set; }

        public TimeSpan Period
        {
            get => _period;
            set
            {
                if (value == Period)
                {
                    return;
                }

                // A new Period does not move the pending DueTime. It applies when ResetIfElapsed
                // next computes a due time, and it shows in the callback arguments.
                _period = value;
            }
        }

        public void Start()
        {
            IsRunning = true;
            DueTime = _timerProvider.Now + Period;
        }

        public void Stop()
        {
            IsRunning = false;
            // Both due times are cleared so no stale next time is left behind.
            _nextDueTime = null;
            DueTime = null;
        }

        /// <summary>
        /// Called by the provider after ResetIfElapsed returned true: schedules the next due time
        /// that ResetIfElapsed computed, then runs the callback; a callback exception is logged.
        /// </summary>
        public void Callback()
        {
            if (!IsRunning)
            {
                return;
            }

            // Example: Period 1 s, DueTime 10:00:00, polled at 10:00:00.3. ResetIfElapsed stored
            // 10:00:01.3 and this line sets it, so the next fire is measured from the poll time
            // and lateness is not made up.
            DueTime = _nextDueTime;
            try
            {
                _callback(new TimerEventArgs(Period));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Precise periodic timer callback failed");
            }
        }

        public bool ResetIfElapsed()
        {
            if (DueTime <= _timerProvider.Now)
            {
                // Cleared first so a repeated poll before Callback returns false.
                DueTime = null;

                _nextDueTime = _timerProvider.Now + Period;
                return true;
            }

            return false;
        }

        private readonly TimerCallback _callback;
        private readonly ILogger<PrecisePeriodicTimer> _logger;
        private readonly ITimerProvider _timerProvider;
        private DateTime? _dueTime;
        private DateTime? _nextDueTime;
        private TimeSpan _period;
    }
}
