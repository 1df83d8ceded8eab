/*
 * Shows or hides the touch keyboard by creating a COM object from a fixed CLSID, casting it to
 * ITipInvocation and calling Toggle with the window handle. Because Toggle only flips the
 * keyboard, Show and Hide make the same call. Each relies on _lastKnownState, set through
 * UpdateState, to skip a toggle that would go the wrong way. After every toggle the state becomes
 * unknown until UpdateState is called again. A debounce ignores calls made soon after a toggle
 * while still reporting success. Only Show launches TabTip.exe when it is not running, and
 * failures are traced and return false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ELBELIA.Alta.Views.Controls;

/// <summary>
/// Manages touch keyboard (onscreen keyboard) via COM interface.
/// </summary>
internal class TouchKeyboardService
{
	/// <summary>
	/// Ticks are 100 ns, so 2,000,000 ticks is 0.2 s, the same window Show and Hide compare
	/// against.
	/// </summary>
	private const long DebounceIntervalTicks = 2000000;

	private readonly nint _hwnd;

	/// <summary>
	/// Starts at zero, so the first call is never debounced.
	/// </summary>
	private long _lastToggleTicksUtc;

	/// <summary>
	/// null means unknown; true or false only comes from UpdateState.
	/// </summary>
	private bool? _lastKnownState;

	public TouchKeyboardService(nint hwnd)
	{
		_hwnd = hwnd;
	}

	/// <summary>
	/// Shows the touch keyboard via ITipInvocation COM interface.
	/// </summary>
	public bool Show()
	{
		try
		{
			// The keyboard is known to be visible, so toggling now would hide it.
			if (_lastKnownState == true)
			{
				return true;
			}
			long ticks = DateTime.UtcNow.Ticks;
			// Example: a toggle at time T and a call at T + 0.1 s give a difference of 1,000,000
			// ticks, which is below 2,000,000, so the call returns true without toggling.
			if (ticks - _lastToggleTicksUtc < 2000000)
			{
				return true;
			}
			if (!EnsureTabTipRunning())
			{
				return false;
			}
			Guid clsid = Guid.Parse("4CE576FA-83DC-4F88-951C-9D0782B4E376");
			Type typeFromCLSID = Type.GetTypeFromCLSID(clsid);
			if (typeFromCLSID == null)
			{
				return false;
			}
			ITipInvocation tipInvocation = null;
			try
			{
				// The as cast yields null when the created object does not implement
				// ITipInvocation, and that is reported as failure.
				tipInvocation = Activator.CreateInstance(typeFromCLSID) as ITipInvocation;
				if (tipInvocation == null)
				{
					return false;
				}
				tipInvocation.Toggle(_hwnd);
				_lastToggleTicksUtc = DateTime.UtcNow.Ticks;
				// The outcome of the toggle is not observed, so the state is cleared until
				// UpdateState reports it.
				_lastKnownState = null;
				return true;
			}
			finally
			{
				// Releases the COM object on every exit path; a failure while releasing is ignored
				// so it cannot replace the result.
				if (tipInvocation != null)
				{
					try
					{
						Marshal.ReleaseComObject(tipInvocation);
					}
					catch
					{
					}
				}
			}
		}
		catch (Exception value)
		{
			Trace.WriteLine($"TouchKeyboardService: Failed to show keyboard via ITipInvocation: {value}");
			return false;
		}
	}

	/// <summary>
	/// Hides the touch keyboard via ITipInvocation COM interface.
	/// </summary>
	public bool Hide()
	{
		try
		{
			// Skips the toggle only when the keyboard is known hidden; an unknown state still
			// toggles.
			if (_lastKnownState.HasValue && !_lastKnownState.Value)
			{
				return true;
			}
			long ticks = DateTime.UtcNow.Ticks;
			if (ticks - _lastToggleTicksUtc < 2000000)
			{
				return true;
			}
			Guid clsid = Guid.Parse("4CE576FA-83DC-4F88-951C-9D0782B4E376");
			Type typeFromCLSID = Type.GetTypeFromCLSID(clsid);
			if (typeFromCLSID == null)
			{
				return false;
			}
			ITipInvocation tipInvocation = null;
			try
			{
				tipInvocation = Activator.CreateInstance(typeFromCLSID) as ITipInvocation;
				if (tipInvocation == null)
				{
					return false;
				}
				tipInvocation.Toggle(_hwnd);
				_lastToggleTicksUtc = DateTime.UtcNow.Ticks;
				_lastKnownState = null;
				return true;
			}
			finally
			{
				if (tipInvocation != null)
				{
					try
					{
						Marshal.ReleaseComObject(tipInvocation);
					}
					catch
					{
					}
				}
			}
		}
		catch (Exception value)
		{
			Trace.WriteLine($"TouchKeyboardService: Failed to hide keyboard via ITipInvocation: {value}");
			return false;
		}
	}

	public void UpdateState(bool isVisible)
	{
		_lastKnownState = isVisible;
	}

	private bool EnsureTabTipRunning()
	{
		// Checks by process name only; any running TabTip counts.
		if (Process.GetProcessesByName("TabTip").FirstOrDefault() != null)
		{
			return true;
		}
		try
		{
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = "C:\\Program Files\\Common Files\\Microsoft Shared\\Ink\\TabTip.exe",
				UseShellExecute = false,
				CreateNoWindow = true
			};
			// Returns true once the process is started, without waiting for it to be ready to
			// accept Toggle.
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
