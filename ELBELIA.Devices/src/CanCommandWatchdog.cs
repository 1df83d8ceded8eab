using System.Threading;

namespace ELBELIA.Devices;

/// <summary>
/// CanOpen Watchdog monitors the time sent in the timeout to prevent sending additional SDO requests.
/// </summary>
public sealed class CanCommandWatchdog : IDisposable
{
    private readonly object _gate = new();
    private readonly int _timeout;
    private System.Threading.Timer _timer;
    private bool _waiting;

    /// <summary>
    /// Initializes a new instance of the <see cref="CanCommandWatchdog" /> class.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="timeout">The timeout.</param>
    /// <exception cref="System.ArgumentException">The timeout is invalid.</exception>
    public CanCommandWatchdog(CanCommandKey key, int timeout)
    {
        // -1 means wait forever, and any smaller value is rejected. Other values are milliseconds
        // for the timer, so 0 fires as soon as Start runs.
        if (timeout < (-1))
        {
            throw new System.ArgumentException("The timeout is invalid.");
        }

        _timeout = timeout;
        Key = key;
    }

    /// <summary>
    /// Occurs when [canceled].
    /// </summary>
    public event EventHandler Cancelled;

    /// <summary>
    /// Occurs when [timed out].
    /// </summary>
    public event EventHandler TimedOut;

    /// <summary>
    /// Gets a value indicating whether this instance is canceled.
    /// </summary>
    /// <value><c>true</c> if this instance is canceled; otherwise, <c>false</c>.</value>
    public bool IsCancelled
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is infinite.
    /// </summary>
    /// <value><c>true</c> if this instance is infinite; otherwise, <c>false</c>.</value>
    public bool IsInfinite
    {
        get
        {
            return (_timeout == -1);
        }
    }

    /// <summary>
    /// Gets a value indicating whether this instance has timed out.
    /// </summary>
    /// <value><c>true</c> if this instance is timed out; otherwise, <c>false</c>.</value>
    public bool IsTimedOut
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is waiting for a response.
    /// </summary>
    /// <value><c>true</c> if this instance is waiting; otherwise, <c>false</c>.</value>
    public bool IsWaiting
    {
        get
        {
            lock (_gate)
            {
                return _waiting;
            }
        }
    }

    /// <summary>
    /// Gets the key.
    /// </summary>
    /// <value>The key.</value>
    public CanCommandKey Key
    {
        get;
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose()
    {
        Cancel();
    }

    /// <summary>
    /// Cancels this instance.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            // Cancelled and timed-out are both final. Each event fires at most once, and never
            // both, because both paths decide under _gate.
            if (IsTimedOut || IsCancelled)
            {
                return;
            }
            else if (_timer != null)
            {
                // Clearing the timer under the lock means a callback already queued finds no timer
                // and skips TimedOut.
                _timer.Dispose();
                _timer = null;
            }

            // This is set even if Start never ran, so Dispose before Start still raises Cancelled.
            IsCancelled = true;
            _waiting = false;
        }

        // Raised outside the lock so handlers never run while _gate is held.
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Starts this instance.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            // Start does nothing after the watchdog has finished, while a timer already runs, or
            // for an infinite timeout. In the infinite case IsWaiting stays false.
            if (IsTimedOut || IsCancelled)
            {
                return;
            }
            else if (_timer == null && (_timeout != (-1)))
            {
                // A period of -1 makes the timer fire only once.
                _timer = new System.Threading.Timer(WhenTimeoutOccurs, null, _timeout, -1);
                _waiting = true;
            }
        }
    }

    /// <summary>
    /// When the time out occurs.
    /// </summary>
    /// <param name="state">The state.</param>
    private void WhenTimeoutOccurs(object state)
    {
        var timedOut = false;

        lock (_gate)
        {
            // A null timer here means Cancel got there first, so no event is raised.
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
                _waiting = false;
                timedOut = true;
                IsTimedOut = true;
            }
        }

        if (timedOut)
        {
            TimedOut?.Invoke(this, EventArgs.Empty);
        }
    }
}
