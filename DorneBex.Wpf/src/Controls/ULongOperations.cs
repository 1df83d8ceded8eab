using System.Globalization;

namespace DorneBex.Wpf.Controls;

/// <summary>
/// Supplies the ulong-specific parts that the unsigned base class uses: the 0 to ulong.MaxValue
/// range, parsing, conversion and clamping.
/// </summary>
public class ULongOperations : UnsignedIntegerOperationsBase<ulong>
{
    public override IComparable HardMinimum => (ulong)0;
    public override IComparable HardMaximum => ulong.MaxValue;

    public override bool TryParse(string input, CultureInfo cultureFormat, out ulong value) =>
        ulong.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert throws OverflowException for negative input, so -1 throws, and 0.5 rounds to
    /// even, giving 0.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToUInt64(value);
    public override object? ConvertNullable(object value) => (ulong?)Convert(value);

    public override ulong Clamp(ulong value, ulong minimum, ulong maximum) => Math.Clamp(value, minimum, maximum);
}
