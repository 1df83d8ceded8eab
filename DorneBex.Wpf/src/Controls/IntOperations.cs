/*
 * Supplies the int-specific parts that the signed base class uses: the full int range, parsing,
 * conversion and clamping.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class IntOperations : SignedIntegerOperationsBase<int>
{
    public override IComparable HardMinimum => int.MinValue;
    public override IComparable HardMaximum => int.MaxValue;

    public override bool TryParse(string input, CultureInfo cultureFormat, out int value) =>
        int.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// System.Convert rounds fractions to even and throws OverflowException outside the int range,
    /// so 2.5 gives 2.
    /// </summary>
    public override object Convert(object value) => System.Convert.ToInt32(value);
    public override object? ConvertNullable(object value) => (int?)Convert(value);

    public override int Clamp(int value, int minimum, int maximum) => Math.Clamp(value, minimum, maximum);
}
