using System.Globalization;

namespace DorneBex.Wpf.Controls;

/// <summary>
/// Supplies the uint-specific parts that the unsigned base class uses: the 0 to uint.MaxValue
/// range, parsing, conversion and clamping.
/// </summary>
public class UIntOperations : UnsignedIntegerOperationsBase<uint>
{
    public override IComparable HardMinimum => (uint)0;
    public override IComparable HardMaximum => uint.MaxValue;

    public override bool TryParse(string input, CultureInfo cultureFormat, out uint value) =>
        uint.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert throws OverflowException for negative or too-large input, so -1 throws, and
    /// 2.5 rounds to 2.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToUInt32(value);
    public override object? ConvertNullable(object value) => (uint?)Convert(value);

    public override uint Clamp(uint value, uint minimum, uint maximum) => Math.Clamp(value, minimum, maximum);
}
