using Microsoft.Extensions.Logging;

using System.ComponentModel;
using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Media;

namespace DorneBex.Core.Windows.Timers;

internal static partial class PrecisionTimerPinvoke
{
    /// <summary>
    /// The finest timer period the system supports, in milliseconds.
    /// </summary>
    public static unsafe int GetPrecision(ILogger logger)
    {
        TIMECAPS caps;
        // REF: https://learn.microsoft.com/en-us/windows/win32/api/timeapi/nf-timeapi-timegetdevcaps
        if (PInvoke.timeGetDevCaps(&caps, (uint)sizeof(TIMECAPS)) != 0)
        {
            // Logged before throwing, so the failure is recorded even where a caller catches the
            // exception.
            LogError(logger, "Failed to get timer capabilities");
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        // wPeriodMin is the smallest period the timer device accepts, in milliseconds.
        return (int)caps.wPeriodMin;
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "{Message}")]
    private static partial void LogError(ILogger logger, string message);
}
