/*
 * Supplies the long-specific parts that the signed base class uses: the full long range, parsing,
 * conversion and clamping.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class LongOperations : SignedIntegerOperationsBase<long>
{
    public override IComparable HardMinimum => long.MinValue;
    public override IComparable HardMaximum => long.MaxValue;

    public override bool TryParse(string input, CultureInfo cultureFormat, out long value) =>
        long.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert rounds fractions to even and throws OverflowException outside the long range,
    /// so 3.5 gives 4.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToInt64(value);
    public override object? ConvertNullable(object value) => (long?)Convert(value);

    public override long Clamp(long value, long minimum, long maximum) => Math.Clamp(value, minimum, maximum);
}
