// Stand-in for the CsWin32-generated PInvoke class: the Win32 functions DorneBex.Common calls, with the generator's friendly overloads.
using global::System.CodeDom.Compiler;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Devices.Communication;
using Windows.Win32.Foundation;
using Windows.Win32.Media;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Threading;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
internal static unsafe partial class PInvoke
{
	// ---- KERNEL32: communications ----

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL GetCommState(SafeHandle hFile, out DCB lpDCB);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL SetCommState(SafeHandle hFile, in DCB lpDCB);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL GetCommTimeouts(SafeHandle hFile, out COMMTIMEOUTS lpCommTimeouts);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL SetCommTimeouts(SafeHandle hFile, in COMMTIMEOUTS lpCommTimeouts);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL EscapeCommFunction(SafeHandle hFile, ESCAPE_COMM_FUNCTION dwFunc);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL SetCommMask(SafeHandle hFile, COMM_EVENT_MASK dwEvtMask);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL WaitCommEvent(SafeHandle hFile, ref COMM_EVENT_MASK lpEvtMask, NativeOverlapped* lpOverlapped);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL ClearCommError(SafeHandle hFile, CLEAR_COMM_ERROR_FLAGS* lpErrors, COMSTAT* lpStat);

	// ---- KERNEL32: files and I/O ----

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true, EntryPoint = "CreateFileW")]
	[SupportedOSPlatform("windows5.1.2600")]
	private static extern HANDLE CreateFile(PCWSTR lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, HANDLE hTemplateFile);

	/// <inheritdoc cref="CreateFile(PCWSTR, uint, FILE_SHARE_MODE, SECURITY_ATTRIBUTES*, FILE_CREATION_DISPOSITION, FILE_FLAGS_AND_ATTRIBUTES, HANDLE)"/>
	[SupportedOSPlatform("windows5.1.2600")]
	internal static SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, SECURITY_ATTRIBUTES? lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, SafeHandle? hTemplateFile)
	{
		bool hTemplateFileAddRef = false;
		try
		{
			fixed (char* lpFileNameLocal = lpFileName)
			{
				HANDLE hTemplateFileLocal;
				if (hTemplateFile is object)
				{
					hTemplateFile.DangerousAddRef(ref hTemplateFileAddRef);
					hTemplateFileLocal = (HANDLE)hTemplateFile.DangerousGetHandle();
				}
				else
				{
					hTemplateFileLocal = (HANDLE)new IntPtr(0L);
				}

				SECURITY_ATTRIBUTES lpSecurityAttributesLocal = lpSecurityAttributes ?? default;
				HANDLE result = CreateFile(lpFileNameLocal, dwDesiredAccess, dwShareMode, lpSecurityAttributes.HasValue ? &lpSecurityAttributesLocal : null, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFileLocal);
				return new SafeFileHandle(result, ownsHandle: true);
			}
		}
		finally
		{
			if (hTemplateFileAddRef)
				hTemplateFile!.DangerousRelease();
		}
	}

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	private static extern BOOL ReadFile(SafeHandle hFile, byte* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, NativeOverlapped* lpOverlapped);

	/// <inheritdoc cref="ReadFile(SafeHandle, byte*, uint, uint*, NativeOverlapped*)"/>
	[SupportedOSPlatform("windows5.1.2600")]
	internal static BOOL ReadFile(SafeHandle hFile, Span<byte> lpBuffer, uint* lpNumberOfBytesRead, NativeOverlapped* lpOverlapped)
	{
		fixed (byte* lpBufferLocal = lpBuffer)
		{
			return ReadFile(hFile, lpBufferLocal, (uint)lpBuffer.Length, lpNumberOfBytesRead, lpOverlapped);
		}
	}

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	private static extern BOOL WriteFile(SafeHandle hFile, byte* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, NativeOverlapped* lpOverlapped);

	/// <inheritdoc cref="WriteFile(SafeHandle, byte*, uint, uint*, NativeOverlapped*)"/>
	[SupportedOSPlatform("windows5.1.2600")]
	internal static BOOL WriteFile(SafeHandle hFile, ReadOnlySpan<byte> lpBuffer, uint* lpNumberOfBytesWritten, NativeOverlapped* lpOverlapped)
	{
		fixed (byte* lpBufferLocal = lpBuffer)
		{
			return WriteFile(hFile, lpBufferLocal, (uint)lpBuffer.Length, lpNumberOfBytesWritten, lpOverlapped);
		}
	}

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	private static extern BOOL GetOverlappedResult(SafeHandle hFile, NativeOverlapped* lpOverlapped, uint* lpNumberOfBytesTransferred, BOOL bWait);

	/// <inheritdoc cref="GetOverlappedResult(SafeHandle, NativeOverlapped*, uint*, BOOL)"/>
	[SupportedOSPlatform("windows5.1.2600")]
	internal static BOOL GetOverlappedResult(SafeHandle hFile, in NativeOverlapped lpOverlapped, out uint lpNumberOfBytesTransferred, BOOL bWait)
	{
		fixed (uint* lpNumberOfBytesTransferredLocal = &lpNumberOfBytesTransferred)
		{
			fixed (NativeOverlapped* lpOverlappedLocal = &lpOverlapped)
			{
				return GetOverlappedResult(hFile, lpOverlappedLocal, lpNumberOfBytesTransferredLocal, bWait);
			}
		}
	}

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows6.0.6000")]
	internal static extern BOOL CancelIoEx(HANDLE hFile, NativeOverlapped* lpOverlapped);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true, EntryPoint = "GetVolumeInformationW")]
	[SupportedOSPlatform("windows5.1.2600")]
	private static extern BOOL GetVolumeInformation(PCWSTR lpRootPathName, PWSTR lpVolumeNameBuffer, uint nVolumeNameSize, uint* lpVolumeSerialNumber, uint* lpMaximumComponentLength, uint* lpFileSystemFlags, PWSTR lpFileSystemNameBuffer, uint nFileSystemNameSize);

	/// <inheritdoc cref="GetVolumeInformation(PCWSTR, PWSTR, uint, uint*, uint*, uint*, PWSTR, uint)"/>
	[SupportedOSPlatform("windows5.1.2600")]
	internal static BOOL GetVolumeInformation(string lpRootPathName, Span<char> lpVolumeNameBuffer, uint* lpVolumeSerialNumber, uint* lpMaximumComponentLength, uint* lpFileSystemFlags, Span<char> lpFileSystemNameBuffer)
	{
		fixed (char* lpRootPathNameLocal = lpRootPathName)
		fixed (char* lpVolumeNameBufferLocal = lpVolumeNameBuffer)
		fixed (char* lpFileSystemNameBufferLocal = lpFileSystemNameBuffer)
		{
			return GetVolumeInformation(lpRootPathNameLocal, lpVolumeNameBufferLocal, (uint)lpVolumeNameBuffer.Length, lpVolumeSerialNumber, lpMaximumComponentLength, lpFileSystemFlags, lpFileSystemNameBufferLocal, (uint)lpFileSystemNameBuffer.Length);
		}
	}

	// ---- KERNEL32: synchronization ----

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true, EntryPoint = "CreateEventW")]
	[SupportedOSPlatform("windows5.1.2600")]
	private static extern HANDLE CreateEvent(SECURITY_ATTRIBUTES* lpEventAttributes, BOOL bManualReset, BOOL bInitialState, PCWSTR lpName);

	/// <inheritdoc cref="CreateEvent(SECURITY_ATTRIBUTES*, BOOL, BOOL, PCWSTR)"/>
	[SupportedOSPlatform("windows5.1.2600")]
	internal static SafeFileHandle CreateEvent(SECURITY_ATTRIBUTES? lpEventAttributes, BOOL bManualReset, BOOL bInitialState, string? lpName)
	{
		fixed (char* lpNameLocal = lpName)
		{
			SECURITY_ATTRIBUTES lpEventAttributesLocal = lpEventAttributes ?? default;
			HANDLE result = CreateEvent(lpEventAttributes.HasValue ? &lpEventAttributesLocal : null, bManualReset, bInitialState, lpNameLocal);
			return new SafeFileHandle(result, ownsHandle: true);
		}
	}

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL SetEvent(SafeHandle hEvent);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	internal static extern BOOL ResetEvent(SafeHandle hEvent);

	[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows5.1.2600")]
	private static extern WAIT_EVENT WaitForMultipleObjectsEx(uint nCount, HANDLE* lpHandles, BOOL bWaitAll, uint dwMilliseconds, BOOL bAlertable);

	/// <inheritdoc cref="WaitForMultipleObjectsEx(uint, HANDLE*, BOOL, uint, BOOL)"/>
	[SupportedOSPlatform("windows5.1.2600")]
	internal static WAIT_EVENT WaitForMultipleObjectsEx(ReadOnlySpan<HANDLE> lpHandles, BOOL bWaitAll, uint dwMilliseconds, BOOL bAlertable)
	{
		fixed (HANDLE* lpHandlesLocal = lpHandles)
		{
			return WaitForMultipleObjectsEx((uint)lpHandles.Length, lpHandlesLocal, bWaitAll, dwMilliseconds, bAlertable);
		}
	}

	// ---- AVRT: multimedia class scheduler ----

	[DllImport("AVRT.dll", ExactSpelling = true, SetLastError = true, EntryPoint = "AvSetMmThreadCharacteristicsW")]
	[SupportedOSPlatform("windows6.0.6000")]
	internal static extern HANDLE AvSetMmThreadCharacteristics(PCWSTR TaskName, uint* TaskIndex);

	[DllImport("AVRT.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows6.0.6000")]
	internal static extern BOOL AvSetMmThreadPriority(SafeHandle AvrtHandle, AVRT_PRIORITY Priority);

	[DllImport("AVRT.dll", ExactSpelling = true, SetLastError = true)]
	[SupportedOSPlatform("windows6.0.6000")]
	internal static extern BOOL AvRevertMmThreadCharacteristics(SafeHandle AvrtHandle);

	// ---- WINMM: timer resolution ----

	[DllImport("WINMM.dll", ExactSpelling = true)]
	[SupportedOSPlatform("windows5.0")]
	internal static extern uint timeBeginPeriod(uint uPeriod);

	[DllImport("WINMM.dll", ExactSpelling = true)]
	[SupportedOSPlatform("windows5.0")]
	internal static extern uint timeEndPeriod(uint uPeriod);

	[DllImport("WINMM.dll", ExactSpelling = true)]
	[SupportedOSPlatform("windows5.0")]
	internal static extern uint timeGetDevCaps(TIMECAPS* ptc, uint cbtc);
}
