/*
 * Tracks one device command as an awaitable result backed by a TaskCompletionSource, so callers
 * can await it directly or through ConfigureAwait. The static factories return results that are
 * already completed or failed, while Cancel and both Complete overloads settle a live one.
 * Whichever of those runs first fixes the outcome and the completion time, and later calls do not
 * change either. Elapsed counts from construction using DateTime.Now.
 */
using System.Runtime.CompilerServices;

namespace ELBELIA.Devices;

public class DeviceCommandResult : IDeviceCommandResult
{
    private readonly DateTime _created;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// calls Complete or Cancel.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected internal DeviceCommandResult()
    {
        _created = DateTime.Now;
    }

    public DeviceCommandResult(int commandKey) : this()
    {
        CommandKey = commandKey;
    }

    public TimeSpan Elapsed => DateTime.Now - _created;
    public IDeviceCommandResult? RetryResult { get; set; }
    /// <summary>
    /// Awaiting a failed result rethrows its exception, and awaiting a cancelled one throws a
    /// cancellation exception.
    /// </summary>
    public TaskAwaiter GetAwaiter() { return ((Task) _completion.Task).GetAwaiter(); }
    public ConfiguredTaskAwaitable ConfigureAwait(bool continueOnCapturedContext)
    {
        return ((Task) _completion.Task).ConfigureAwait(continueOnCapturedContext);
    }
    public int? CommandKey { get; set; }
    /// <summary>
    /// True only when completed with a result; a cancelled or failed command reports false here.
    /// </summary>
    public bool CompletedSuccessfully => _completion.Task.IsCompletedSuccessfully;
    public Exception? Exception { get; private set; }
    public bool IsComplete => _completion.Task.IsCompleted;
    public bool IsPending { get; internal set; }
    public TimeSpan? CompletionTime { get; private set; }

    public static IDeviceCommandResult Completed(int commandKey)
    {
        var result = new DeviceCommandResult(commandKey);
        result.Complete();
        return result;
    }

    public static IDeviceCommandResult Completed()
    {
        var result = new DeviceCommandResult();
        result.Complete();
        return result;
    }

    public static IDeviceCommandResult Failed(Exception ex)
    {
        var result = new DeviceCommandResult();
        result.Complete(ex);
        return result;
    }

    public static Task NoOp()
    {
        return Task.CompletedTask;
    }

    public void Cancel()
    {
        CompletionTime ??= Elapsed;
        _completion.TrySetCanceled();
        IsPending = false;
    }

    public virtual void Complete()
    {
        CompletionTime ??= Elapsed;
        _completion.TrySetResult(true);
        IsPending = false;
    }

    public void Complete(Exception exception)
    {
        CompletionTime ??= Elapsed;
        // Exception is recorded only when this call is the one that settled the result; IsPending
        // is cleared either way.
        if (_completion.TrySetException(exception))
            Exception = exception;
        IsPending = false;
    }
}
