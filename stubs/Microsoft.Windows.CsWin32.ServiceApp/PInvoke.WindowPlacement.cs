// Stand-in for CsWin32-generated output: the window-placement functions and types ELBELIA.ServiceApp calls, with the generator's friendly overloads.
using global::System.CodeDom.Compiler;
using global::System.Diagnostics;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal static partial class PInvoke
	{
		[DllImport("USER32.dll", ExactSpelling = true, SetLastError = true)]
		[SupportedOSPlatform("windows5.0")]
		internal static extern BOOL GetWindowPlacement(HWND hWnd, ref WINDOWPLACEMENT lpwndpl);

		[DllImport("USER32.dll", ExactSpelling = true, SetLastError = true)]
		[SupportedOSPlatform("windows5.0")]
		internal static extern BOOL SetWindowPlacement(HWND hWnd, in WINDOWPLACEMENT lpwndpl);
	}
}

namespace Windows.Win32.Foundation
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	[DebuggerDisplay("{Value}")]
	internal readonly struct BOOL : IEquatable<BOOL>
	{
		internal readonly int Value;

		internal BOOL(int value) => Value = value;

		internal BOOL(bool value) => Value = value ? 1 : 0;

		public static implicit operator int(BOOL value) => value.Value;

		public static explicit operator BOOL(int value) => new BOOL(value);

		public static implicit operator bool(BOOL value) => value.Value != 0;

		public static implicit operator BOOL(bool value) => new BOOL(value);

		public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

		public static bool operator !=(BOOL left, BOOL right) => left.Value != right.Value;

		public bool Equals(BOOL other) => Value == other.Value;

		public override bool Equals(object? obj) => obj is BOOL other && Equals(other);

		public override int GetHashCode() => Value.GetHashCode();

		public override string ToString() => $"0x{Value:x}";
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	[DebuggerDisplay("{Value}")]
	internal readonly unsafe struct HWND : IEquatable<HWND>
	{
		internal readonly void* Value;

		internal HWND(void* value) => Value = value;

		internal HWND(nint value) : this((void*)value) { }

		internal static HWND Null => default;

		internal bool IsNull => Value == default;

		public static implicit operator void*(HWND value) => value.Value;

		public static explicit operator HWND(void* value) => new HWND(value);

		public static implicit operator nint(HWND value) => (nint)value.Value;

		public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

		public static bool operator !=(HWND left, HWND right) => left.Value != right.Value;

		public bool Equals(HWND other) => Value == other.Value;

		public override bool Equals(object? obj) => obj is HWND other && Equals(other);

		public override int GetHashCode() => unchecked((int)(nint)Value);

		public override string ToString() => $"0x{(nint)Value:x}";
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal partial struct POINT
	{
		internal int x;
		internal int y;

		internal POINT(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		public static implicit operator global::System.Drawing.Point(POINT point) => new global::System.Drawing.Point(point.x, point.y);

		public static implicit operator POINT(global::System.Drawing.Point point) => new POINT(point.X, point.Y);
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal partial struct RECT
	{
		internal int left;
		internal int top;
		internal int right;
		internal int bottom;

		internal RECT(int left, int top, int right, int bottom)
		{
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}

		internal readonly int Width => right - left;

		internal readonly int Height => bottom - top;

		internal static RECT FromXYWH(int x, int y, int width, int height) => new RECT(x, y, unchecked(x + width), unchecked(y + height));

		public static implicit operator global::System.Drawing.Rectangle(RECT value) => new global::System.Drawing.Rectangle(value.left, value.top, value.Width, value.Height);

		public static implicit operator RECT(global::System.Drawing.Rectangle value) => new RECT(value.Left, value.Top, value.Right, value.Bottom);
	}
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal partial struct WINDOWPLACEMENT
	{
		internal uint length;
		internal WINDOWPLACEMENT_FLAGS flags;
		internal SHOW_WINDOW_CMD showCmd;
		internal POINT ptMinPosition;
		internal POINT ptMaxPosition;
		internal RECT rcNormalPosition;
	}

	[Flags]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum WINDOWPLACEMENT_FLAGS : uint
	{
		WPF_ASYNCWINDOWPLACEMENT = 0x00000004,
		WPF_RESTORETOMAXIMIZED = 0x00000002,
		WPF_SETMINPOSITION = 0x00000001,
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
	internal enum SHOW_WINDOW_CMD : int
	{
		SW_HIDE = 0,
		SW_SHOWNORMAL = 1,
		SW_NORMAL = 1,
		SW_SHOWMINIMIZED = 2,
		SW_SHOWMAXIMIZED = 3,
		SW_MAXIMIZE = 3,
		SW_SHOWNOACTIVATE = 4,
		SW_SHOW = 5,
		SW_MINIMIZE = 6,
		SW_SHOWMINNOACTIVE = 7,
		SW_SHOWNA = 8,
		SW_RESTORE = 9,
		SW_SHOWDEFAULT = 10,
		SW_FORCEMINIMIZE = 11,
		SW_MAX = 11,
	}
}
