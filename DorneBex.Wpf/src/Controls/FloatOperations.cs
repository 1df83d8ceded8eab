/*
 * Fills in the float-specific parts of the floating-point base: the full float range,
 * culture-aware parsing and display, clamping and rounding to a number of decimal places.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class FloatOperations : FloatingPointOperationsBase<float>
{
    public override IComparable HardMinimum => float.MinValue;
    public override IComparable HardMaximum => float.MaxValue;

    /// <summary>
    /// float.Epsilon is the smallest positive float above zero.
    /// </summary>
    public override object Next => float.Epsilon;

    public override bool TryParse(string input, CultureInfo cultureFormat, out float value) =>
        float.TryParse(input, cultureFormat, out value);

    public override object Convert(object value) => System.Convert.ToSingle(value);
    public override object? ConvertNullable(object value) => (float?)Convert(value);

    public override string ConvertValueToInput(object value) => ((float)value).ToString(CultureInfo.CurrentCulture);

    public override string FormatToInput(float input, CultureInfo cultureFormat, uint? precision)
    {
        // With precision 2 the format is "0.00", so 1.256f shows as 1.26. Without a precision,
        // input.Precision() optional '#' digits are used, so trailing zeros are dropped.
        var format = precision is null ? new string('#', input.Precision()) : new string('0', (int)precision);
        return input.ToString("0." + format, cultureFormat);
    }

    public override float Clamp(float value, float minimum, float maximum) => Math.Clamp(value, minimum, maximum);

    /// <summary>
    /// MathF.Round accepts only 0 to 6 digits, so precision is clamped first: 10 becomes 6, and -3
    /// becomes 0.
    /// </summary>
    public override float RoundToPrecision(float value, int precision) =>
        MathF.Round(value, Math.Clamp(precision, 0, 6));
}
