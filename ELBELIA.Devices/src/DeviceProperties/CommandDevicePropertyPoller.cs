/*
 * Calls a supplied asynchronous function again and again in the background, pausing Throttle
 * milliseconds between calls until polling is disabled. Enable starts one background loop and
 * returns once the loop has marked polling enabled. Disable cancels the loop and waits for it to
 * end. A single-slot semaphore makes Enable and Disable run one at a time.
 */
namespace ELBELIA.Devices.DeviceProperties;

using System;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Threading;

public class CommandDevicePropertyPoller : IDevicePropertyPoller
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Func<Task> _pollFunc;
    private CancellationTokenSource _cancellationTokenSource;
    private Task _pollingTask;

    public CommandDevicePropertyPoller(Func<Task> pollFunc, string pollerName)
    {
        _pollFunc = pollFunc ?? throw new ArgumentNullException(nameof(pollFunc));
        Name = pollerName;
    }

    /// <summary>
    /// Without a name, the delegate's ToString text becomes the poller name.
    /// </summary>
    public CommandDevicePropertyPoller(Func<Task> pollFunc) : this(pollFunc, pollFunc.ToString())
    {
    }

    public string Name { get; }

    public bool PollingEnabled { get; protected set; }

    public int Throttle { get; set; }

    public virtual async Task Disable()
    {
        using IDisposable _ = await _lock.WaitAsyncAsDisposable();

        if (_pollingTask == null)
        {
            return;
        }

        _cancellationTokenSource?.Cancel();

        await _pollingTask;
    }

    public virtual async Task Enable()
    {
        using IDisposable _ = await _lock.WaitAsyncAsDisposable();

        // Calling Enable again while the loop runs does nothing.
        if (PollingEnabled)
        {
            return;
        }

        // Continuations run asynchronously, so Enable's caller does not resume on the loop's
        // thread.
        var pollingStarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _cancellationTokenSource = new CancellationTokenSource();
        _pollingTask = Task.Run(async () =>
        {
            try
            {
                PollingEnabled = true;
                // Only the first Try call on the completion source takes effect, so once this has
                // run, the results set later in catch and finally are ignored.
                pollingStarted.TrySetResult(true);
                await PollTheFunc(_cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // Cancellation arrives here as the exception from Task.Delay, which ends the loop
                // without faulting the polling task.
                pollingStarted.TrySetException(ex);
            }
            finally
            {
                PollingEnabled = false;
                pollingStarted.TrySetResult(false);
            }
        });

        await pollingStarted.Task;
    }

    protected virtual async Task PollTheFunc(CancellationToken cancellationToken)
    {
        do
        {
            // Each call starts without being awaited, so calls overlap when one takes longer than
            // Throttle.
            Task.Run(() => _pollFunc().WithCancellation(cancellationToken), cancellationToken).SafeFireAndForget();

            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            await Task.Delay(Throttle, cancellationToken);
        }
        while (!cancellationToken.IsCancellationRequested);
    }
}
