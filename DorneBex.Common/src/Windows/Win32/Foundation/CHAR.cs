using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
[DebuggerDisplay("{Value}")]
internal readonly struct CHAR : IEquatable<CHAR>
{
	internal readonly sbyte Value;

	internal CHAR(sbyte value) => Value = value;

	public static implicit operator sbyte(CHAR value) => value.Value;

	public static explicit operator CHAR(sbyte value) => new CHAR(value);

	public static bool operator ==(CHAR left, CHAR right) => left.Value == right.Value;

	public static bool operator !=(CHAR left, CHAR right) => left.Value != right.Value;

	public bool Equals(CHAR other) => Value == other.Value;

	public override bool Equals(object? obj) => obj is CHAR other && Equals(other);

	public override int GetHashCode() => Value.GetHashCode();

	public override string ToString() => $"0x{Value:x}";
}
