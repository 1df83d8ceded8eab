using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ELBELIA.Alta.Views.Controls
{
    /// <summary>
    /// Provides keyboard show/hide functionality using ITipInvocation COM interface.
    /// </summary>
    /// <remarks>
    /// This implementation uses the same approach as PresentationFramework.TouchTargeting,
    /// but adds debouncing to prevent rapid toggling that can cause the keyboard to
    /// show and immediately hide from a user's perspective.
    /// </remarks>
    internal class TouchKeyboardService
    {
        /// <summary>
        /// At 100 ns per tick this is 200 ms. For example, a Hide issued 150 ms after a successful
        /// Show is skipped.
        /// </summary>
        private const long DebounceIntervalTicks = 2000000L;

        private readonly IntPtr _hwnd;

        /// <summary>
        /// Null means unknown. Every toggle resets it to null, and only UpdateState sets true or
        /// false, so the already-in-state shortcut works only after a handler has reported the real
        /// visibility.
        /// </summary>
        private bool? _lastKnownState;

        /// <summary>
        /// Starts at zero, so the first toggle is never debounced.
        /// </summary>
        private long _lastToggleTicksUtc;

        public TouchKeyboardService(IntPtr hwnd)
        {
            this._hwnd = hwnd;
        }

        /// <summary>
        /// Returns true when the keyboard was toggled, and also when the toggle was skipped as
        /// already shown or debounced. Returns false only when TabTip cannot be started, the COM
        /// class cannot be created, or an exception occurs.
        /// </summary>
        public bool Show()
        {
            try
            {
                // Don't toggle if keyboard is already in the requested state
                if (this._lastKnownState == true)
                    return true;

                // Debounce: don't toggle too frequently
                var currentTicks = DateTime.UtcNow.Ticks;
                // A debounced call reports success without doing anything, so callers cannot tell
                // it apart from a real toggle.
                if (currentTicks - this._lastToggleTicksUtc < DebounceIntervalTicks)
                    return true; // Pretend success, but don't actually toggle

                if (!EnsureTabTipRunning()) return false;

                var iid = Guid.Parse("4CE576FA-83DC-4F88-951C-9D0782B4E376");
                var tipType = Type.GetTypeFromCLSID(iid);
                if (tipType is null)
                    return false;

                ITipInvocation? tipImpl = null;
                try
                {
                    tipImpl = Activator.CreateInstance(tipType) as ITipInvocation;
                    if (tipImpl == null)
                        return false;

                    // The same Toggle call serves both Show and Hide. With the state unknown, it
                    // flips whatever is currently on screen rather than setting a specific
                    // visibility.
                    tipImpl.Toggle(this._hwnd);
                    // The timestamp is recorded only after a successful toggle, so failed attempts
                    // do not start a new debounce window.
                    this._lastToggleTicksUtc = DateTime.UtcNow.Ticks;
                    this._lastKnownState = null; // Reset state, will be updated by changed handler
                    return true;
                }
                finally
                {
                    if (tipImpl != null)
                    {
                        try
                        {
                            // Errors while releasing are swallowed so they cannot replace the
                            // return value already chosen in the try block.
                            Marshal.ReleaseComObject(tipImpl);
                        }
                        catch
                        { /* ignore */
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine($"TouchKeyboardService: Failed to show keyboard via ITipInvocation: {e}");
                return false;
            }
        }

        /// <summary>
        /// Same rules as Show, except that TabTip is not started first.
        /// </summary>
        public bool Hide()
        {
            try
            {
                // Don't toggle if keyboard is already hidden
                if (this._lastKnownState == false)
                    return true;

                // Debounce: don't toggle too frequently
                var currentTicks = DateTime.UtcNow.Ticks;
                if (currentTicks - this._lastToggleTicksUtc < DebounceIntervalTicks)
                    return true; // Pretend success, but don't actually toggle

                var iid = Guid.Parse("4CE576FA-83DC-4F88-951C-9D0782B4E376");
                var tipType = Type.GetTypeFromCLSID(iid);
                if (tipType is null)
                    return false;

                ITipInvocation? tipImpl = null;
                try
                {
                    tipImpl = Activator.CreateInstance(tipType) as ITipInvocation;
                    if (tipImpl == null)
                        return false;

                    tipImpl.Toggle(this._hwnd);
                    this._lastToggleTicksUtc = DateTime.UtcNow.Ticks;
                    this._lastKnownState = null; // Reset state, will be updated by changed handler
                    return true;
                }
                finally
                {
                    if (tipImpl != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(tipImpl);
                        }
                        catch
                        { /* ignore */
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine($"TouchKeyboardService: Failed to hide keyboard via ITipInvocation: {e}");
                return false;
            }
        }

        /// <summary>
        /// Updates the internal state to reflect the actual keyboard visibility.
        /// Call this from the changed/click handlers to sync state.
        /// </summary>
        public void UpdateState(bool isVisible)
        {
            this._lastKnownState = isVisible;
        }

        /// <summary>
        /// Ensures that TabTip.exe is running before attempting COM interop.
        /// On Windows 10/11, the CLSID_UIHostNoLaunch requires the process to be already running.
        /// </summary>
        private bool EnsureTabTipRunning()
        {
            // Check if TabTip.exe is already running
            var tabTipProcess = Process.GetProcessesByName("TabTip").FirstOrDefault();
            if (tabTipProcess != null)
                return true;

            // TabTip.exe is not running, try to start it
            try
            {
                // UseShellExecute must be false for CreateNoWindow to take effect.
                var startInfo = new ProcessStartInfo
                                {
                                    FileName = @"C:\Program Files\Common Files\Microsoft Shared\Ink\TabTip.exe",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                };
                // Success means the launch was issued. The method does not wait for TabTip to be
                // ready.
                Process.Start(startInfo);

                return true;
            }
            catch (Exception ex)
            {
                // If we can't start TabTip, log the error and report failure
                Trace.WriteLine("TouchKeyboardService: Failed to start TabTip.exe: " + ex.Message);
                return false;
            }
        }
    }
}
