namespace System;

/// <summary>
/// Provides conversion methods equivalent to <see cref="BitConverter"/>, but
/// with <see cref="ReadOnlyMemory{Byte}"/>
/// </summary>
public static class BitConverterCompat
{
    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" /> into a
    /// double-precision floating point number.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static double ToDouble(ReadOnlyMemory<byte> data, int startIndex = 0)
        => ToDouble(data.Span, startIndex);

    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" /> into a
    /// double-precision floating point number.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static double ToDouble(ReadOnlySpan<byte> data, int startIndex = 0)
    {
        // A startIndex of zero or less uses the whole span; a negative value is ignored rather
        // than rejected.
        var readOnlySpan = data;

        if (startIndex > 0)
            readOnlySpan = data[startIndex..];

        // Reads the first eight bytes of the remaining span and throws if fewer than eight remain.
        // Extra bytes are ignored. Byte order follows the platform, as with BitConverter.
        return BitConverter.ToDouble(readOnlySpan);
    }

    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" /> into a
    /// single-precision floating point number.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static float ToSingle(ReadOnlyMemory<byte> data, int startIndex = 0)
        => ToSingle(data.Span, startIndex);

    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" /> into a
    /// single-precision floating point number.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static float ToSingle(ReadOnlySpan<byte> data, int startIndex = 0)
    {
        // A startIndex of zero or less uses the whole span; a negative value is ignored rather
        // than rejected.
        var readOnlySpan = data;

        if (startIndex > 0)
            readOnlySpan = data[startIndex..];

        // Reads the first four bytes of the remaining span and throws if fewer remain. Byte order
        // follows the platform.
        return BitConverter.ToSingle(readOnlySpan);
    }

    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" /> separated by hyphens.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static string ToString(ReadOnlyMemory<byte> data, int startIndex = 0)
        => ToString(data.Span, startIndex);

    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" /> separated by hyphens.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static string ToString(ReadOnlySpan<byte> data, int startIndex = 0)
    {
        // A startIndex of zero or less uses the whole span. Unlike the number readers, this one
        // converts every remaining byte, not a fixed width.
        var readOnlySpan = data;

        if (startIndex > 0)
            readOnlySpan = data[startIndex..];

        // The span is copied to an array because this call takes an array. For example, the bytes
        // 1, 171 give "01-AB". An empty span gives an empty string.
        return BitConverter.ToString(readOnlySpan.ToArray());
    }

    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" />
    /// into a 16-bit unsigned integer.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static ushort ToUInt16(ReadOnlyMemory<byte> data, int startIndex = 0)
        => ToUInt16(data.Span, startIndex);

    /// <summary>
    /// Converts the range of <paramref name="data"/> specified by <paramref name="startIndex" />
    /// into a 16-bit unsigned integer.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static ushort ToUInt16(ReadOnlySpan<byte> data, int startIndex = 0)
    {
        // A startIndex of zero or less uses the whole span; a negative value is ignored rather
        // than rejected.
        var readOnlySpan = data;

        if (startIndex > 0)
            readOnlySpan = data[startIndex..];

        // Reads the first two bytes of the remaining span and throws if fewer remain. Byte order
        // follows the platform.
        return BitConverter.ToUInt16(readOnlySpan);
    }
}
