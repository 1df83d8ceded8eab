using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
[DebuggerDisplay("{DebuggerDisplay,nq}")]
internal readonly unsafe struct PWSTR : IEquatable<PWSTR>
{
	internal readonly char* Value;

	internal PWSTR(char* value) => Value = value;

	internal PWSTR(nint value) : this((char*)value) { }

	public static implicit operator char*(PWSTR value) => value.Value;

	public static implicit operator PWSTR(char* value) => new(value);

	public static bool operator ==(PWSTR left, PWSTR right) => left.Value == right.Value;

	public static bool operator !=(PWSTR left, PWSTR right) => left.Value != right.Value;

	public bool Equals(PWSTR other) => Value == other.Value;

	public override bool Equals(object? obj) => obj is PWSTR other && Equals(other);

	public override int GetHashCode() => unchecked((int)Value);

	public override string ToString() => new PCWSTR(Value).ToString();

	public static implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);

	internal int Length => new PCWSTR(Value).Length;

	internal Span<char> AsSpan() => Value == null ? default : new Span<char>(Value, Length);

	private string DebuggerDisplay => ToString();
}
