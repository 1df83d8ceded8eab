// Stand-in for CsWin32-generated Win32 enums that DorneBex.Common uses (values from the Win32 headers).
using global::System.CodeDom.Compiler;

namespace Windows.Win32.Foundation
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum WIN32_ERROR : uint
	{
		NO_ERROR = 0U,
		ERROR_SUCCESS = 0U,
		ERROR_INVALID_HANDLE = 6U,
		ERROR_INVALID_PARAMETER = 87U,
		ERROR_OPERATION_ABORTED = 995U,
		ERROR_IO_INCOMPLETE = 996U,
		ERROR_IO_PENDING = 997U,
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum WAIT_EVENT : uint
	{
		WAIT_OBJECT_0 = 0x00000000U,
		WAIT_ABANDONED = 0x00000080U,
		WAIT_ABANDONED_0 = 0x00000080U,
		WAIT_IO_COMPLETION = 0x000000C0U,
		WAIT_TIMEOUT = 0x00000102U,
		WAIT_FAILED = 0xFFFFFFFFU,
	}
}

namespace Windows.Win32.Devices.Communication
{
	[Flags]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum COMM_EVENT_MASK : uint
	{
		EV_BREAK = 0x00000040U,
		EV_CTS = 0x00000008U,
		EV_DSR = 0x00000010U,
		EV_ERR = 0x00000080U,
		EV_EVENT1 = 0x00000800U,
		EV_EVENT2 = 0x00001000U,
		EV_PERR = 0x00000200U,
		EV_RING = 0x00000100U,
		EV_RLSD = 0x00000020U,
		EV_RX80FULL = 0x00000400U,
		EV_RXCHAR = 0x00000001U,
		EV_RXFLAG = 0x00000002U,
		EV_TXEMPTY = 0x00000004U,
	}

	[Flags]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum CLEAR_COMM_ERROR_FLAGS : uint
	{
		CE_BREAK = 0x00000010U,
		CE_FRAME = 0x00000008U,
		CE_OVERRUN = 0x00000002U,
		CE_RXOVER = 0x00000001U,
		CE_RXPARITY = 0x00000004U,
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum ESCAPE_COMM_FUNCTION : uint
	{
		SETXOFF = 1U,
		SETXON = 2U,
		SETRTS = 3U,
		CLRRTS = 4U,
		SETDTR = 5U,
		CLRDTR = 6U,
		SETBREAK = 8U,
		CLRBREAK = 9U,
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum DCB_PARITY : byte
	{
		NOPARITY = 0,
		ODDPARITY = 1,
		EVENPARITY = 2,
		MARKPARITY = 3,
		SPACEPARITY = 4,
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum DCB_STOP_BITS : byte
	{
		ONESTOPBIT = 0,
		ONE5STOPBITS = 1,
		TWOSTOPBITS = 2,
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal struct COMMTIMEOUTS
	{
		internal uint ReadIntervalTimeout;
		internal uint ReadTotalTimeoutMultiplier;
		internal uint ReadTotalTimeoutConstant;
		internal uint WriteTotalTimeoutMultiplier;
		internal uint WriteTotalTimeoutConstant;
	}
}

namespace Windows.Win32.Storage.FileSystem
{
	[Flags]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum FILE_SHARE_MODE : uint
	{
		FILE_SHARE_NONE = 0x00000000U,
		FILE_SHARE_DELETE = 0x00000004U,
		FILE_SHARE_READ = 0x00000001U,
		FILE_SHARE_WRITE = 0x00000002U,
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum FILE_CREATION_DISPOSITION : uint
	{
		CREATE_NEW = 1U,
		CREATE_ALWAYS = 2U,
		OPEN_EXISTING = 3U,
		OPEN_ALWAYS = 4U,
		TRUNCATE_EXISTING = 5U,
	}

	[Flags]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum FILE_FLAGS_AND_ATTRIBUTES : uint
	{
		FILE_ATTRIBUTE_NORMAL = 0x00000080U,
		FILE_FLAG_NO_BUFFERING = 0x20000000U,
		FILE_FLAG_OVERLAPPED = 0x40000000U,
		FILE_FLAG_WRITE_THROUGH = 0x80000000U,
	}
}

namespace Windows.Win32.Security
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal unsafe struct SECURITY_ATTRIBUTES
	{
		internal uint nLength;
		internal void* lpSecurityDescriptor;
		internal Windows.Win32.Foundation.BOOL bInheritHandle;
	}
}

namespace Windows.Win32.System.Threading
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum AVRT_PRIORITY
	{
		AVRT_PRIORITY_VERYLOW = -2,
		AVRT_PRIORITY_LOW = -1,
		AVRT_PRIORITY_NORMAL = 0,
		AVRT_PRIORITY_HIGH = 1,
		AVRT_PRIORITY_CRITICAL = 2,
	}
}

namespace Windows.Win32.Media
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal struct TIMECAPS
	{
		internal uint wPeriodMin;
		internal uint wPeriodMax;
	}
}
