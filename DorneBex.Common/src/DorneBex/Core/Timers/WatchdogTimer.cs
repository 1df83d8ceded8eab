/*
 * Calls a timeout handler once if Reset is not called again within the time span, and each Reset
 * restarts the countdown. The constructor arms the timer, so the countdown begins as soon as Start
 * returns. Any exception from the handler is caught and dropped.
 */
namespace DorneBex.Core.Timers;

public sealed class WatchdogTimer : IDisposable
{
    private WatchdogTimer(TimeSpan timeSpan, Func<Task> tick)
    {
        _timeSpan = timeSpan;
        _tick = tick ?? throw new ArgumentNullException(nameof(tick));

        // An infinite period makes the timer fire once per arming.
        _timer = new Timer(OnTimerTick, null, timeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        // Exchange lets only the first Dispose call dispose the timer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _timer?.Dispose();
    }

    public static WatchdogTimer Start(TimeSpan timeSpan, Action onTimeout)
    {
        if (onTimeout == null)
        {
            throw new ArgumentNullException(nameof(onTimeout));
        }

        return new WatchdogTimer(timeSpan, () =>
        {
            onTimeout();
            return Task.CompletedTask;
        });
    }

    public static WatchdogTimer Start(TimeSpan timeSpan, Func<Task> onTimeout)
    {
        if (onTimeout == null)
        {
            throw new ArgumentNullException(nameof(onTimeout));
        }

        return new WatchdogTimer(timeSpan, onTimeout);
    }

    public void Reset()
    {
        // Comparing 1 with 1 only reads the flag atomically; it never changes it.
        if (Interlocked.CompareExchange(ref _disposed, 1, 1) != 0)
        {
            return;
        }

        try
        {
            _timer.Change(_timeSpan, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // This exception could occur if Dispose happens during Reset
            // This is OK as in that case we're no longer interested in resetting anyway.
        }
    }

    /// <summary>
    /// async void because timer callbacks return void. The empty catch keeps a handler exception
    /// from escaping to the thread pool, where it would end the process.
    /// </summary>
    private async void OnTimerTick(object? state)
    {
        try
        {
            await _tick();
        }
        catch
        {
        }
    }


    private readonly Func<Task> _tick;

    private readonly Timer _timer;

    private readonly TimeSpan _timeSpan;

    private int _disposed;
}
