using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
[DebuggerDisplay("{Value}")]
internal readonly struct BOOL : IEquatable<BOOL>
{
	internal readonly int Value;

	internal BOOL(int value) => Value = value;

	public static implicit operator int(BOOL value) => value.Value;

	public static explicit operator BOOL(int value) => new BOOL(value);

	public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

	public static bool operator !=(BOOL left, BOOL right) => left.Value != right.Value;

	public bool Equals(BOOL other) => Value == other.Value;

	public override bool Equals(object? obj) => obj is BOOL other && Equals(other);

	public override int GetHashCode() => Value.GetHashCode();

	public override string ToString() => $"0x{Value:x}";

	internal BOOL(bool value) => Value = value ? 1 : 0;

	public static implicit operator bool(BOOL value) => value.Value != 0;

	public static implicit operator BOOL(bool value) => new BOOL(value);
}
