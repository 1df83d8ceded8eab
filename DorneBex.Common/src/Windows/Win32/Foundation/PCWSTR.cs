/*
 * Wraps a pointer to a null-terminated UTF-16 string without owning the memory. Length scans to
 * the terminator; ToString copies those characters and AsSpan views them. A null pointer gives
 * null or an empty span.
 */
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay}")]
internal readonly unsafe struct PCWSTR : IEquatable<PCWSTR>
{
    internal readonly char* Value;

    internal PCWSTR(char* value) => Value = value;

    public static explicit operator char*(PCWSTR value) => value.Value;

    public static implicit operator PCWSTR(char* value) => new(value);

    public bool Equals(PCWSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PCWSTR other && Equals(other);

    public override int GetHashCode() => unchecked((int)Value);

    internal int Length
    {
        get
        {
            char* pointer = Value;
            if (pointer is not null)
            {
                for (; *pointer != '\0'; pointer++)
                {
                }
            }

            // A null pointer skips the scan, so Length is 0. The checked cast throws
            // OverflowException beyond int.MaxValue characters.
            return checked((int)(pointer - Value));
        }
    }

    public override string? ToString() => Value == null ? null : new string(Value);

    internal ReadOnlySpan<char> AsSpan() => Value == null ? default : new(Value, Length);

    private string DebuggerDisplay => ToString()!;
}
