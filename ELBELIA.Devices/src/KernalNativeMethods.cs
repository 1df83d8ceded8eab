using System.Runtime.InteropServices;

namespace ELBELIA.Devices;

/// <summary>
/// Windows unmanaged methods.
/// </summary>
public static class KernalNativeMethods
{
	/// <summary>
	/// Enables an application to inform the system that it is in use, thereby preventing
	/// the system from entering sleep or turning off the display while the application is
	/// running. This function is used to prevent the computer from going to sleep.
	/// </summary>
	/// <param name="esFlags">The thread's execution requirements.</param>
	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern uint SetThreadExecutionState(EXECUTION_STATE esFlags);
}
