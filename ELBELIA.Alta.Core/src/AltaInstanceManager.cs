/*
 * Keeps the application to a single running instance through a named system mutex, with ownership
 * tracked in a static flag that LockSingleInstance sets and UnlockSingleInstance checks before
 * releasing.
 */
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta;

public static class AltaInstanceManager
{
    private static readonly Mutex SingleInstanceMutex = new Mutex(false, @"Global\{BB435C67-8511-40C5-9A8E-1C69E5706649}");
    private static bool _ownMutex;

    public static string CurrentApplicationTwoLetterIsoLanguageName { get; set; }

    public static ILogger? Logger { get; set; }

    public static bool LockSingleInstance(int timeout = 0)
    {
        try
        {
            _ownMutex = SingleInstanceMutex.WaitOne(timeout, false);
        }
        catch (AbandonedMutexException ex)
        {
            // An abandoned mutex means a previous owner ended without releasing it, so the code
            // releases it and retries once without waiting.
            ex.Mutex?.ReleaseMutex();
            _ownMutex = SingleInstanceMutex.WaitOne(TimeSpan.Zero, false);
            if (!_ownMutex)
            {
                return false;
            }
        }

        return _ownMutex;
    }

    public static void UnlockSingleInstance()
    {
        if (_ownMutex)
        {
            try
            {
                // ReleaseMutex fails when called from a thread other than the one that acquired
                // it; that failure is only logged, and the flag is cleared either way.
                SingleInstanceMutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex);
            }
            finally
            {
                _ownMutex = false;
            }
        }
    }
}
