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

    private readonly TimerCallback _callback;
    private readonly ILogger _logger;

    private readonly Timer _timer;

    private bool _isDisposed;
}
