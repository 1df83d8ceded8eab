using DotNext.Threading;
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Timers;

public partial class OneShotTimer : IOneShotTimer
{
    /// <summary>
    /// The timer is created without a due time, so nothing fires until it is scheduled.
    /// </summary>
    public OneShotTimer(ILogger<OneShotTimer> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timer = new Timer(
            _ => CallbackWrapper());

        // Starts unsignalled; callers await it to learn the timer elapsed.
        ElapsedEvent = new AsyncManualResetEvent(false);
    }

    public OneShotTimer(TimerCallback callback, ILogger<OneShotTimer> logger)
        : this(logger)
    {
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    public void Dispose()
    {
        // A second Dispose call is a no-op.
        if (_isDisposed)
        {
            return;
        }

        _timer.Dispose();
        ElapsedEvent.Dispose();

        _isDisposed = true;
    }

    public AsyncManualResetEvent ElapsedEvent { get; }

    public bool IsRunning { get; private set; }

    /// <summary>
    /// (Re)arms the timer to fire once after dueTime; returns true when it was not running before.
    /// </summary>
    public bool Start(TimeSpan dueTime)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        var wasRunning = IsRunning;
        ElapsedEvent.Reset();
        IsRunning = true;
        _timer.Change(dueTime, System.Threading.Timeout.InfiniteTimeSpan);
        return !wasRunning;
    }

    /// <summary>
    /// Disarms the timer; returns true when it was running.
    /// </summary>
    public bool Stop()
    {
        if (!IsRunning || _isDisposed)
        {
            return false;
        }

        IsRunning = false;
        _timer.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        return true;
    }

    /// <summary>
    /// Runs on the timer thread: marks the timer stopped, signals ElapsedEvent, then calls the
    /// callback; a callback exception is logged, not thrown.
    /// </summary>
    private void CallbackWrapper()
    {
        IsRunning = false;
        ElapsedEvent.Set();

        try
        {
            _callback?.Invoke(new TimerEventArgs(System.Threading.Timeout.InfiniteTimeSpan));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "One-shot timer callback failed");
        }
    }

    private readonly TimerCallback _callback;
    private readonly ILogger _logger;

    private readonly Timer _timer;

    private bool _isDisposed;
}
