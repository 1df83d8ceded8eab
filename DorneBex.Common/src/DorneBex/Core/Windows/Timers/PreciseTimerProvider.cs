/*
 * Runs one background thread that sleeps until the earliest due time among all created precise
 * timers, then hands the callbacks of elapsed timers to the thread pool. Each create method adds a
 * timer to a shared bag and subscribes to its DueTimeChanged event, and both routes call
 * InvalidateDueTime, which sets the shared event so the loop recomputes its wait. Stop and
 * InvalidateDueTime share _cancelLock and that event with the loop, and Stop blocks on
 * _threadStopEvent, which the thread sets as it exits.
 */
using AsyncAwaitBestPractices;

using DorneBex.Core.Timers;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

using TimerCallback = DorneBex.Core.Timers.TimerCallback;

namespace DorneBex.Core.Windows.Timers;

[Injectable<IPreciseTimerProvider>(InjectAs.Singleton)] public partial class PreciseTimerProvider : TimerProvider, IPreciseTimerProvider
{
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly object _cancelLock                    = new();
    private readonly ManualResetEvent _threadStopEvent;
    private          SafeHandle _threadTaskHandle;
    /// <summary>
    /// Every created timer stays in this bag, and each pass of the loop scans all of them.
    /// </summary>
    private readonly ConcurrentBag<IPreciseTimer> _timers;
    private readonly Thread _timerThread;
    /// <summary>
    /// Set by Stop under _cancelLock; once true, the loop exits at its next wake-up.
    /// </summary>
    private          bool                  _cancelProcess;
    /// <summary>
    /// Set by InvalidateDueTime and Stop; the loop waits on it with a timeout equal to the time
    /// left until the earliest due time.
    /// </summary>
    private readonly ManualResetEventSlim  _cancellationEvent;
    private          bool                  _invalidateDueTime;

    public PreciseTimerProvider(ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _loggerFactory     = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger            = loggerFactory.CreateLogger<PreciseTimerProvider>();
        _cancellationEvent = new ManualResetEventSlim(false);

        _timers          = [];
        _threadStopEvent = new ManualResetEvent(false);
        _timerThread     = new Thread(TimerThreadProcess) { IsBackground = true, Priority = ThreadPriority.Highest };
        // The thread starts here, and a Thread can be started only once, so a later Start call
        // throws ThreadStateException.
        Start();
    }

    public int Precision => PrecisionTimerPinvoke.GetPrecision(_logger);

    public IPreciseOneShotTimer CreatePreciseOneShotTimer(TimerCallback callback)
    {
        PreciseOneShotTimer preciseOneShotTimer = new(callback, this, _loggerFactory.CreateLogger<PreciseOneShotTimer>());
        // Any change to this timer's due time wakes the loop so it can shorten or lengthen its
        // wait.
        preciseOneShotTimer.DueTimeChanged += (_, _) =>
        {
            InvalidateDueTime();
        };
        _timers.Add(preciseOneShotTimer);
        InvalidateDueTime();
        return preciseOneShotTimer;
    }

    public IPrecisePeriodicTimer CreatePrecisePeriodicTimer(TimerCallback callback, TimeSpan period)
    {
        PrecisePeriodicTimer preciseOneShotTimer = new(callback, period, this, _loggerFactory.CreateLogger<PrecisePeriodicTimer>());
        preciseOneShotTimer.DueTimeChanged += (_, _) =>
        {
            InvalidateDueTime();
        };
        _timers.Add(preciseOneShotTimer);
        InvalidateDueTime();
        return preciseOneShotTimer;
    }

    public void Dispose()
    {
        // Stop returns only once the thread has ended, so the event the loop waits on is not
        // disposed while the loop is still using it.
        Stop();
        _cancellationEvent.Dispose();
    }

    private void InvalidateDueTime()
    {
        // The flag and the signal are set under the same lock that Stop uses.
        lock (_cancelLock)
        {
            _invalidateDueTime = true;
            _cancellationEvent.Set();
        }
    }

    public void Start()
    {
        _threadStopEvent.Reset();
        _timerThread.Start();
    }

    /// <summary>
    /// Asks the loop to quit and waits until the timer thread has ended.
    /// </summary>
    public void Stop()
    {
        lock (_cancelLock)
        {
            _cancelProcess = true;
            _cancellationEvent.Set();
        }

        // If the thread never ran or has already ended, nothing would set _threadStopEvent, so the
        // wait is skipped.
        if (_timerThread.IsAlive)
        {
            _threadStopEvent.WaitOne();
        }
    }

    /// <summary>
    /// The thread raises its scheduling and timer precision for the loop and reverts both on exit;
    /// where precision cannot be raised the loop still runs at normal precision.
    /// </summary>
    private void TimerThreadProcess()
    {
        try
        {
            try
            {
                // Stored in a field so that finally can revert it; if SetPrecision throws, the
                // field stays null and nothing is reverted.
                _threadTaskHandle = PrecisionTimerPinvoke.SetPrecision(_logger);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Precise timing is not available; timers run at normal precision");
            }

            TimerThreadProcessCore();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The precise timer thread failed");
        }
        finally
        {
            if (_threadTaskHandle is not null)
            {
                PrecisionTimerPinvoke.RevertPrecision(_threadTaskHandle, _logger);
            }

            // Set last, after reverting, so Stop returns only when the thread has finished all
            // cleanup.
            _threadStopEvent.Set();
        }
    }

    private void TimerThreadProcessCore()
    {
        while (true)
        {
            // Min over nullable DateTime skips nulls and gives null when the bag is empty or no
            // timer has a due time.
            DateTime? firstDueTime     = _timers.Select(timer => timer.DueTime).Min();
            TimeSpan  remainingDueTime = firstDueTime is null ? Timeout.InfiniteTimeSpan : firstDueTime.Value - DateTime.Now;
            // For example, a due time 5 ms ahead waits 5 ms; one 3 ms past gives -3 ms, which is
            // clamped to zero so Wait returns at once; null waits until the event is set.
            remainingDueTime = remainingDueTime is { TotalMilliseconds: < 0 } ? TimeSpan.Zero : remainingDueTime;

            try
            {
                _cancellationEvent.Wait(remainingDueTime);
            }
            catch
            {
                /*Ignore as this can be triggered by more than one thread*/
            }

            // Check if we are supposed to quit out
            if (_cancelProcess)
            {
                break;
            }
            // The reset comes before the scan, so a due-time change raised during the scan still
            // wakes the next wait; ResetIfElapsed both selects and re-arms each timer, and ToArray
            // runs it once, here on this thread.
            _cancellationEvent.Reset();

            // Find what we need to callback on.
            IPreciseTimer[] signaledTimers = _timers.Where(timer => timer.ResetIfElapsed())
                                                    .ToArray();
            // Callback outside of lock
            Task.Run(() =>
            {
                // All callbacks of one pass run one after another on a single pool thread, so the
                // loop never waits on them.
                signaledTimers.ForEach(timer => timer.Callback());
            })
                .SafeFireAndForget();

            // Clears the change flag unless a quit is pending; either way, the loop goes round and
            // recomputes the minimum.
            lock (_cancelLock)
            {
                // If we don't have an update, wait for cancel
                // otherwise if we updated and need to quit out we go
                if (!_invalidateDueTime
                 || _cancelProcess)
                {
                    continue;
                }
                _invalidateDueTime = false;
            }
        }
    }
}
