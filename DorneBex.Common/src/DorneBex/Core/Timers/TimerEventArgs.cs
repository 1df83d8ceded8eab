/*
 * Carries when the timer fires next: the period, or infinite for one-shot timers.
 */
namespace DorneBex.Core.Timers
{
    public class TimerEventArgs : EventArgs
    {
        public TimerEventArgs(TimeSpan nextDueTime)
        {
            NextDueTime = nextDueTime;
        }

        public TimeSpan NextDueTime { get; set; }
    }
}
