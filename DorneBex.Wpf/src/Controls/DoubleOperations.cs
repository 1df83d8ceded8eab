/*
 * Fills in the double-specific parts of the floating-point base: the full double range,
 * culture-aware parsing and display, clamping and rounding to a number of decimal places.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class DoubleOperations : FloatingPointOperationsBase<double>
{
    public override IComparable HardMinimum => double.MinValue;
    public override IComparable HardMaximum => double.MaxValue;

    /// <summary>
    /// double.Epsilon is the smallest positive double above zero.
    /// </summary>
    public override object Next => double.Epsilon;

    public override bool TryParse(string input, CultureInfo cultureFormat, out double value) =>
        double.TryParse(input, cultureFormat, out value);

    public override object Convert(object value) => System.Convert.ToDouble(value);
    public override object? ConvertNullable(object value) => (double?)Convert(value);

    public override string ConvertValueToInput(object value) => ((double)value).ToString(CultureInfo.CurrentCulture);

    public override string FormatToInput(double input, CultureInfo cultureFormat, uint? precision)
    {
        // With precision 2 the format is "0.00", so 3.14159 shows as 3.14. Without a precision,
        // input.Precision() optional '#' digits are used, so trailing zeros are dropped.
        var format = precision is null ? new string('#', input.Precision()) : new string('0', (int)precision);
        return input.ToString("0." + format, cultureFormat);
    }

    public override double Clamp(double value, double minimum, double maximum) => Math.Clamp(value, minimum, maximum);

    /// <summary>
    /// Math.Round accepts only 0 to 15 digits, so precision is clamped first: 20 becomes 15, and -1
    /// becomes 0, which rounds 2.7 to 3.
    /// </summary>
    public override double RoundToPrecision(double value, int precision) =>
        Math.Round(value, Math.Clamp(precision, 0, 15));
}
