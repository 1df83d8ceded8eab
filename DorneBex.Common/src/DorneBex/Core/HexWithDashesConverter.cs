using System.Buffers;
using System.Runtime.CompilerServices;

namespace DorneBex.Core;

/// <summary>
/// Writes two hex digits per byte with a dash between bytes, so n bytes become 3n - 1 chars.
/// </summary>
internal static class HexWithDashesConverter
{
    /// <summary>
    ///     Encodes the specified binary bytes into printable hex string and emit the result to the specified char buffer.
    /// </summary>
    /// <param name="bytes">The binary byte buffer.</param>
    /// <param name="chars">The char buffer to receive the printable output</param>
    /// <param name="casing">The casing option</param>
    public static void EncodeToUtf16(ReadOnlySpan<byte> bytes, Span<char> chars, Casing casing = Casing.Upper)
    {
        // dstIndex advances by two per byte, plus one more for each dash written after the first
        // byte.
        for (int srcIndex = 0, dstIndex = 0; srcIndex < bytes.Length; srcIndex++, dstIndex += 2)
        {
            // No dash is written before the first byte, so the output never starts or ends with
            // one.
            if (srcIndex > 0)
            {
                chars[dstIndex] = '-';
                dstIndex++;
            }

            ToCharsBuffer(bytes[srcIndex], chars, dstIndex, casing);
        }
    }

    /// <summary>Converts the value of a 8-bit unsigned integer to its equivalent hex representation.</summary>
    /// <param name="value">The 8-bit unsigned integer value to convert.</param>
    /// <param name="buffer">The 2-length char buffer to receive the hex representation.</param>
    /// <param name="startingIndex">The inclusive buffer index at which to begin writing.</param>
    /// <param name="casing">The casing option.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ToCharsBuffer(byte value, Span<char> buffer, int startingIndex = 0, Casing casing = Casing.Upper)
    {
        // Branch-free conversion: each nibble is spread into its own byte and offset to its ASCII digit or letter.
        uint packedResult = ((value & 240u) << 4) + (value & 15u) - 35209;
        // The lowercase mask ORs 0x20 into both output chars, which turns uppercase letters into
        // lowercase and leaves digits unchanged.
        uint adjustedResult = (uint)((-(int)packedResult & 28784) >>> 4) + packedResult + 47545;
        uint maskedResult = adjustedResult | (uint)casing;

        // The low byte holds the low nibble's char and the high byte holds the high nibble's char,
        // so the high nibble is written first.
        buffer[startingIndex + 1] = (char)(maskedResult & 255);
        buffer[startingIndex] = (char)(maskedResult >> 8);
    }

    /// <summary>
    /// The caller must pass at least one byte; zero would give a length of -1.
    /// </summary>
    public static unsafe string ToString(ReadOnlySpan<byte> bytes, Casing casing = Casing.Upper)
    {
        // The span's address is passed instead of the span because a ref struct cannot be captured
        // by the lambda; this only works because string.Create runs the callback before returning.
        return string.Create(bytes.Length * 2 + (bytes.Length - 1), ((nint)(&bytes), casing), (chars, args) =>
        {
            var sp = (ReadOnlySpan<byte>*)args.Item1;
            EncodeToUtf16(*sp, chars, args.Item2);
        });
    }

    /// <summary>
    /// The values are OR masks on the packed two-char result; Lower sets bit 0x20 in each byte.
    /// </summary>
    public enum Casing : uint
    {
        /// <summary>
        ///     Uses uppercase characters for the string representation, such as "7F", where "F" is uppercase.
        /// </summary>
        Upper = 0U, // 0x0000_0000

        /// <summary>
        ///     Uses lowercase characters for the string representation, such as "bc", where "b" and "c" are lowercase.
        /// </summary>
        Lower = 8224U // 0x0000_2020
    }
}
