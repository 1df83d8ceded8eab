/*
 * Raises and restores the timing precision of the calling thread on Windows. SetPrecision
 * registers the thread with the multimedia class scheduler under a named task, sets that task's
 * priority to critical and requests a 1 ms system timer resolution, then returns the task handle.
 * RevertPrecision takes that handle and undoes each step.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Threading;

namespace DorneBex.Core.Windows.Timers;

internal static partial class PrecisionTimerPinvoke
{
    private const string ProAudioTaskName = "Pro Audio";

    /// <summary>
    /// Undoes SetPrecision's steps in reverse order; each failure is only logged, so the later
    /// steps still run, and timeEndPeriod(1) pairs with the earlier timeBeginPeriod(1) call.
    /// </summary>
    public static void RevertPrecision(SafeHandle threadTaskHandle, ILogger logger)
    {
        // Release precision elements
        // REF: https://learn.microsoft.com/en-us/windows/win32/api/timeapi/nf-timeapi-timeendperiod?redirectedfrom=MSDN
        if (PInvoke.timeEndPeriod(1) != 0)
        {
            LogError(logger, "Failed to revert timer period");
        }
        if (!PInvoke.AvSetMmThreadPriority(threadTaskHandle, AVRT_PRIORITY.AVRT_PRIORITY_NORMAL))
        {
            LogError(logger, "Failed to revert thread priority");
        }
        if (!PInvoke.AvRevertMmThreadCharacteristics(threadTaskHandle))
        {
            LogError(logger, "Failed to revert thread characteristics");
        }
        threadTaskHandle.Dispose();
    }

    public static SafeHandle SetPrecision(ILogger logger)
    {
        // Raise our threads priority above normal threads
        // REF: https://learn.microsoft.com/en-us/windows/win32/api/avrt/nf-avrt-avsetmmthreadcharacteristicsa?redirectedfrom=MSDN
        uint       taskIndex      = 0;
        // taskIndex is passed by reference so the call can write back the task's index.
        SafeHandle threadTaskHandle = AvSetMmThreadCharacteristicsUnowned(ProAudioTaskName, ref taskIndex);

        if (threadTaskHandle.IsInvalid
         || threadTaskHandle.IsClosed)
        {
            LogError(logger, "Failed to set thread characteristics");
            // Each failed step logs and throws a Win32Exception built from the last P/Invoke
            // error; steps that already succeeded are not undone here.
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        if (!PInvoke.AvSetMmThreadPriority(threadTaskHandle, AVRT_PRIORITY.AVRT_PRIORITY_CRITICAL))
        {
            LogError(logger, "Failed to set thread priority");
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        // Set a high precision thread timer
        // REF: https://learn.microsoft.com/en-us/windows/win32/api/timeapi/nf-timeapi-timebeginperiod?redirectedfrom=MSDN
        if (PInvoke.timeBeginPeriod(1) != 0)
        {
            // Reached when timeBeginPeriod returns nonzero, meaning the 1 ms resolution was not
            // granted.
            LogError(logger, "Failed to set timer period");
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        return threadTaskHandle;
    }

    [SupportedOSPlatform("windows6.0.6000")]
    private static unsafe SafeFileHandle AvSetMmThreadCharacteristicsUnowned(string TaskName, ref uint TaskIndex)
    {
        // Both values are pinned so the native call gets stable pointers for its duration.
        fixed (uint* pTaskIndex = &TaskIndex)
        {
            fixed (char* ptaskName = TaskName)
            {
                HANDLE handle = PInvoke.AvSetMmThreadCharacteristics(ptaskName, pTaskIndex);
                // ownsHandle is false, so disposing this wrapper does not close the native handle;
                // AvRevertMmThreadCharacteristics releases it instead.
                return new SafeFileHandle(handle, false);
            }
        }
    }
}
