using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct HANDLE : IEquatable<HANDLE>
{
	internal readonly void* Value;

	internal HANDLE(void* value) => Value = value;

	internal HANDLE(nint value) : this((void*)value) { }

	internal static HANDLE Null => default;

	internal bool IsNull => Value == default;

	public static implicit operator void*(HANDLE value) => value.Value;

	public static explicit operator HANDLE(void* value) => new HANDLE(value);

	public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

	public static bool operator !=(HANDLE left, HANDLE right) => left.Value != right.Value;

	public bool Equals(HANDLE other) => Value == other.Value;

	public override bool Equals(object? obj) => obj is HANDLE other && Equals(other);

	public override int GetHashCode() => unchecked((int)Value);

	public override string ToString() => $"0x{(nuint)Value:x}";

	public static implicit operator nint(HANDLE value) => new IntPtr(value.Value);

	public static explicit operator HANDLE(nint value) => new HANDLE(value.ToPointer());

	public static explicit operator HANDLE(nuint value) => new HANDLE(value.ToPointer());
}
