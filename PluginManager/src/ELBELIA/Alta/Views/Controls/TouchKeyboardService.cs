using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ELBELIA.Alta.Views.Controls;

/// <summary>
/// Show and Hide both call Toggle, which flips visibility. They differ only in the _lastKnownState
/// early return, which only UpdateState sets to true or false, and in Show starting TabTip.
/// </summary>
internal class TouchKeyboardService
{
  private readonly IntPtr _hwnd;
  private bool? _lastKnownState;  // null = unknown at startup; do not assume visibility
  private long _lastToggleTicksUtc; // Debounce: prevent spamming TabTip.exe
  /// <summary>
  /// 200 ms is 2,000,000 ticks, since one millisecond is 10,000 ticks.
  /// </summary>
  private const long DebounceIntervalTicks = TimeSpan.TicksPerMillisecond * 200; // 200ms between toggles

  public TouchKeyboardService(IntPtr hwnd)
  {
    _hwnd = hwnd;
  }

  public bool Show()
  {
    try
    {
      if (_lastKnownState == true)
      {
        return true; // Already visible
      }

      // Debounce: don't re-invoke within 200ms of last toggle (prevents window resizing loop)
      var now = DateTime.UtcNow.Ticks;
      // _lastToggleTicksUtc starts at 0, so the first call always gets past this check. A
      // debounced call returns true even though nothing was toggled.
      if (now - _lastToggleTicksUtc < DebounceIntervalTicks)
      {
        return true; // Assume still transitioning; let events settle
      }

      // Ensure the touch keyboard host process (TabTip) is running
      if (!EnsureTabTipRunning()) return false;

      var inputPanelConfigurationGuid = Guid.Parse("4CE576FA-83DC-4F88-951C-9D0782B4E376");
      var keyboardType = Type.GetTypeFromCLSID(inputPanelConfigurationGuid);
      if (keyboardType == null)
      {
        return false;
      }

      ITipInvocation? keyboard = null;
      try
      {
        keyboard = Activator.CreateInstance(keyboardType) as ITipInvocation;
        if (keyboard == null)
        {
          return false;
        }

        keyboard.Toggle(_hwnd);
        _lastToggleTicksUtc = DateTime.UtcNow.Ticks;
        // The state stays unknown until UpdateState reports it, so the next Show or Hide is not
        // skipped by the early return.
        _lastKnownState = null; // Force next caller to query; don't assume it becomes visible
        return true;
      }
      finally
      {
        if (keyboard != null)
        {
          // Releases this call's COM reference. A failure while releasing is swallowed so it
          // cannot replace the return value.
          try { Marshal.ReleaseComObject(keyboard); } catch { }
        }
      }
    }
    catch (Exception ex)
    {
      // Errors reach only Trace and are never thrown to the caller.
      Trace.WriteLine($"TouchKeyboardService: Failed to show keyboard via ITipInvocation: {ex}");
      return false;
    }
  }

  public bool Hide()
  {
    try
    {
      if (_lastKnownState == false)
      {
        return true; // Already hidden
      }

      // Debounce: don't re-invoke within 200ms of last toggle (prevents window resizing loop)
      var now = DateTime.UtcNow.Ticks;
      if (now - _lastToggleTicksUtc < DebounceIntervalTicks)
      {
        return true; // Assume still transitioning; let events settle
      }

      // Hide does not start TabTip first; only Show calls EnsureTabTipRunning.
      var inputPanelConfigurationGuid = Guid.Parse("4CE576FA-83DC-4F88-951C-9D0782B4E376");
      var keyboardType = Type.GetTypeFromCLSID(inputPanelConfigurationGuid);
      if (keyboardType == null)
      {
        return false;
      }

      ITipInvocation? keyboard = null;
      try
      {
        keyboard = Activator.CreateInstance(keyboardType) as ITipInvocation;
        if (keyboard == null)
        {
          return false;
        }

        keyboard.Toggle(_hwnd);
        _lastToggleTicksUtc = DateTime.UtcNow.Ticks;
        _lastKnownState = null; // Force next caller to query; don't assume it's hidden
        return true;
      }
      finally
      {
        if (keyboard != null)
        {
          try { Marshal.ReleaseComObject(keyboard); } catch { }
        }
      }
    }
    catch (Exception ex)
    {
      Trace.WriteLine($"TouchKeyboardService: Failed to hide keyboard via ITipInvocation: {ex}");
      return false;
    }
  }

  public void UpdateState(bool isVisible)
  {
    _lastKnownState = isVisible;
  }

  private static bool EnsureTabTipRunning()
  {
    // Any process named TabTip counts as running.
    var process = Process.GetProcessesByName("TabTip").FirstOrDefault();
    if (process != null)
      return true; // Running

    // Attempt standard location
    try
    {
      // Launch TabTip in hidden/no-window mode
      var startInfo = new ProcessStartInfo
      {
        FileName = @"C:\Program Files\Common Files\Microsoft Shared\Ink\TabTip.exe",
        UseShellExecute = false,
        CreateNoWindow = true
      };
      // Returns true once the process starts, without waiting for it to be ready.
      Process.Start(startInfo);
      return true;
    }
    catch (Exception ex)
    {
      Trace.WriteLine("TouchKeyboardService: Failed to start TabTip.exe: " + ex.Message);
      return false;
    }
  }
}
