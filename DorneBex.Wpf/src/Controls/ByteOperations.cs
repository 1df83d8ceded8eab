/*
 * Supplies the byte-specific parts that the unsigned base class uses for a numeric field: the 0 to
 * 255 range, parsing, conversion and clamping.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class ByteOperations : UnsignedIntegerOperationsBase<byte>
{
    public override IComparable HardMinimum => (byte)0;
    public override IComparable HardMaximum => (byte)255;

    public override bool TryParse(string input, CultureInfo cultureFormat, out byte value) =>
        byte.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert rounds fractions to even and throws OverflowException outside 0 to 255, so
    /// 2.5 gives 2 and 300 throws.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToByte(value);
    public override object? ConvertNullable(object value) => (byte?)Convert(value);

    public override byte Clamp(byte value, byte minimum, byte maximum) => Math.Clamp(value, minimum, maximum);
}
