/*
 * Static helpers for scripts that issue device commands: they wait on IDeviceCommandResult objects
 * and reduce each outcome to an integer status code. wait_on_result turns one result into a code.
 * process_result builds on it and throws instead of returning a failure code.
 * wait_on_multiple_results waits on a batch under one shared deadline and returns a (status,
 * per-command codes) tuple.
 */
using ELBELIA.Devices;

namespace ELBELIA.Devices.Commands;

public static class CommandHandlerModule
{
    /// <summary>
    /// The integer status codes returned by the wait methods and compared in process_result.
    /// </summary>
    public const int COMMAND_ABORT = 3;
    public const int COMMAND_NO_SIGNAL = 1;
    public const int COMMAND_RETRY = 2;
    public const int COMMAND_SUCCESS = 0;

    /// <summary>
    /// Throws the result's own exception if it has one, otherwise a generic DeviceCommandException,
    /// so this method never returns normally.
    /// </summary>
    public static void process_error(IDeviceCommandResult result)
    {
        if (result.Exception != null)
        {
            throw result.Exception;
        }

        throw new DeviceCommandException("An unknown error caused the command to fail.");
    }

    /// <summary>
    /// Returns normally only on COMMAND_SUCCESS. A timeout throws the "didn't respond" exception,
    /// and any other code goes to process_error.
    /// </summary>
    public static void process_result(
        IDeviceCommandResult result,
        bool wait_for_decision = false,
        int timeout = 5000)
    {
        var status = wait_on_result(result, wait_for_decision, timeout);

        if (status == COMMAND_NO_SIGNAL)
        {
            throw new DeviceCommandException("The command didn't respond");
        }

        if (status != COMMAND_SUCCESS)
        {
            process_error(result);
        }
    }

    public static IronPython.Runtime.PythonTuple wait_on_multiple_results(
        IList<IDeviceCommandResult> results,
        bool wait_for_decision = false,
        int total_timeout = 10000)
    {
        // The timeout covers the whole batch, not each command. For example, with three commands
        // and 10000 ms, all three must finish within 10 s together.
        bool waitResult = Task.WaitAll(results
            .Select(r => r.AsTask())
            .ToArray(), total_timeout);

        if (!waitResult)
        {
            return new IronPython.Runtime.PythonTuple(new object[] { COMMAND_NO_SIGNAL, Array.Empty<int>() });
        }

        List<int> statuses = new();
        bool decisionNeeded = false;

        foreach (var result in results)
        {
            if (result.IsComplete && result.CompletedSuccessfully)
            {
                statuses.Add(COMMAND_SUCCESS);
            }
            else if ((result.IsComplete && !result.CompletedSuccessfully) && wait_for_decision)
            {
                decisionNeeded = true;
                statuses.Add(COMMAND_ABORT);
            }
            else
            {
                statuses.Add(COMMAND_ABORT);
            }
        }

        // If wait_for_decision is set and any command finished unsuccessfully, the per-command
        // codes are dropped.
        if (decisionNeeded)
        {
            return new IronPython.Runtime.PythonTuple(new object[] { COMMAND_ABORT, Array.Empty<int>() });
        }

        // The success tuple can still hold failures. For example, if the second of three results
        // failed and wait_for_decision is false, this returns (0, [0, 3, 0]).
        return new IronPython.Runtime.PythonTuple(new object[] { COMMAND_SUCCESS, statuses.ToArray() });
    }

    public static int wait_on_result(
        IDeviceCommandResult result,
        bool wait_for_decision = false,
        int timeout = 5000)
    {
        try
        {
            result
                .AsTask(TimeSpan.FromMilliseconds(timeout))
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
        }
        catch (OperationCanceledException)
        {
            // A timeout from the AsTask overload that takes a timeout is reported as
            // COMMAND_NO_SIGNAL rather than thrown.
            return COMMAND_NO_SIGNAL;
        }

        // Anything but a successful completion yields COMMAND_ABORT, whether or not
        // wait_for_decision is set.
        if (result.IsComplete && result.CompletedSuccessfully)
        {
            return COMMAND_SUCCESS;
        }
        else if ((result.IsComplete && !result.CompletedSuccessfully) && wait_for_decision)
        {
            return COMMAND_ABORT;
        }
        return COMMAND_ABORT;
    }
}
