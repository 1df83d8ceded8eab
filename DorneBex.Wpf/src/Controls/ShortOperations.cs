/*
 * Supplies the short-specific parts that the signed base class uses: the -32768 to 32767 range,
 * parsing, conversion and clamping.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class ShortOperations : SignedIntegerOperationsBase<short>
{
    public override IComparable HardMinimum => (short)-32768;
    public override IComparable HardMaximum => (short)32767;

    public override bool TryParse(string input, CultureInfo cultureFormat, out short value) =>
        short.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert rounds fractions to even and throws OverflowException outside the short
    /// range, so 40000 throws.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToInt16(value);
    public override object? ConvertNullable(object value) => (short?)Convert(value);

    public override short Clamp(short value, short minimum, short maximum) => Math.Clamp(value, minimum, maximum);
}
