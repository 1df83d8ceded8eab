/*
 * Supplies the sbyte-specific parts that the signed base class uses: the -128 to 127 range,
 * parsing, conversion and clamping.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class SByteOperations : SignedIntegerOperationsBase<sbyte>
{
    public override IComparable HardMinimum => (sbyte)-128;
    public override IComparable HardMaximum => (sbyte)127;

    public override bool TryParse(string input, CultureInfo cultureFormat, out sbyte value) =>
        sbyte.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert rounds fractions to even and throws OverflowException outside -128 to 127, so
    /// 200 throws.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToSByte(value);
    public override object? ConvertNullable(object value) => (sbyte?)Convert(value);

    public override sbyte Clamp(sbyte value, sbyte minimum, sbyte maximum) => Math.Clamp(value, minimum, maximum);
}
