using System.Globalization;

namespace DorneBex.Wpf.Controls;

/// <summary>
/// Supplies the ushort-specific parts that the unsigned base class uses: the 0 to 65535 range,
/// parsing, conversion and clamping.
/// </summary>
public class UShortOperations : UnsignedIntegerOperationsBase<ushort>
{
    public override IComparable HardMinimum => (ushort)0;
    public override IComparable HardMaximum => (ushort)65535;

    public override bool TryParse(string input, CultureInfo cultureFormat, out ushort value) =>
        ushort.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert throws OverflowException outside 0 to 65535, so 70000 throws, and 1.5 rounds
    /// to even, giving 2.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToUInt16(value);
    public override object? ConvertNullable(object value) => (ushort?)Convert(value);

    public override ushort Clamp(ushort value, ushort minimum, ushort maximum) => Math.Clamp(value, minimum, maximum);
}
