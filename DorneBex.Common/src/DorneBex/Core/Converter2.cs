namespace DorneBex.Core;

/// <summary>
///     Converter methods for primitive types.
/// </summary>
public static class Converter2
{
    /// <summary>
    ///     Converts the specified byte span to a hexadecimal string with dashes.
    /// </summary>
    /// <param name="bytes">The byte span to convert.</param>
    /// <returns>The hexadecimal string representation of the byte span.</returns>
    public static string ToHexStringWithDashes(ReadOnlySpan<byte> bytes)
    {
        // Length 0 returns empty because the output length formula would go negative; above
        // 0x3FFFFFFF bytes, three chars per byte would overflow the int string length.
        return bytes.Length switch
        {
            0 => string.Empty,
            <= 0x3FFFFFFF => HexWithDashesConverter.ToString(bytes),
            _ => throw new ArgumentOutOfRangeException(nameof(bytes))
        };
    }
}
