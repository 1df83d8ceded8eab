/*
 * Adapts an IAsyncDispatcher to an Rx scheduler so scheduled work runs through the dispatcher.
 * Immediate work is posted with BeginInvoke. Delayed work waits on a one-shot timer and then runs
 * synchronously through Invoke. In both cases the returned disposable cancels work that has not
 * yet started.
 */
using DorneBex.Mvvm;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Timers;

namespace ELBELIA.Alta;

public class ApplicationUIScheduler : LocalScheduler
{
    public ApplicationUIScheduler(IAsyncDispatcher dispatcher)
    {
        Dispatcher = dispatcher;
    }

    public IAsyncDispatcher Dispatcher { get; }

    public override IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
    {
        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        var disposable = new SingleAssignmentDisposable();

        Dispatcher.BeginInvoke(() =>
        {
            // Disposing the returned handle before the dispatcher runs this skips the action;
            // after it runs, disposing the handle disposes the action's result.
            if (!disposable.IsDisposed)
            {
                disposable.Disposable = action(this, state);
            }
        });

        return disposable;
    }

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        var dt = Scheduler.Normalize(dueTime);
        // Normalize turns a negative delay into zero, so such delays also take the immediate path.
        if (dt.Ticks == 0)
        {
            return Schedule(state, action);
        }

        return ScheduleSlow(state, dt, action);
    }

    private IDisposable ScheduleSlow<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        var disposable = new MultipleAssignmentDisposable();

        System.Timers.Timer? timer = new System.Timers.Timer(dueTime.TotalMilliseconds);
        timer.Elapsed += delegate
        {
            // The timer handler and the cancel callback both swap timer to null, so only whichever
            // runs first does its work.
            var t = Interlocked.Exchange(ref timer, null);
            if (t is null)
            {
                return;
            }

            try
            {
                Dispatcher.Invoke(() => disposable.Disposable = action(this, state));
            }
            finally
            {
                t.Stop();
                // Replacing the action lets the closure drop the original delegate and whatever it
                // references.
                action = static (_, _) => Disposable.Empty;
            }
        };

        timer.AutoReset = false;
        timer.Enabled = true;

        disposable.Disposable = Disposable.Create(() =>
        {
            var t = Interlocked.Exchange(ref timer, null);
            if (t is null)
            {
                return;
            }

            t.Stop();
            action = static (_, _) => Disposable.Empty;
        });

        return disposable;
    }
}
