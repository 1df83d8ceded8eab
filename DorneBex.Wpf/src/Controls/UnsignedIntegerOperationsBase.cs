/*
 * Implements the untyped INumericFieldOperations contract for unsigned integers. Explicit members
 * unbox their object arguments to TInteger and forward them to typed abstract members, which each
 * concrete type implements. Parsing, character filtering, arithmetic and formatting are shared
 * here. Unlike the signed base, it accepts no sign character and turns values into text for input.
 */
using System.Globalization;
using System.Numerics;

namespace DorneBex.Wpf.Controls;

public abstract class UnsignedIntegerOperationsBase<TInteger> : INumericFieldOperations
    where TInteger : IComparable, IConvertible, ISpanFormattable, IComparable<TInteger>, IEquatable<TInteger>,
    IBinaryInteger<TInteger>, IMinMaxValue<TInteger>, IUnsignedNumber<TInteger>, IUtf8SpanFormattable
{
    public bool IsNullable => false;

    /// <summary>
    /// These are boxed as byte for every TInteger. Add and Subtract pass them through Convert, so a
    /// step of 1 becomes a TInteger 1.
    /// </summary>
    public virtual object Next => (byte)1;
    public virtual object DefaultStep => (byte)1;

    public abstract object HardMinimum { get; }
    public abstract object HardMaximum { get; }

    public bool IsFloatingPoint => false;

    /// <summary>
    /// Only numeric characters pass, so a negative sign can never be typed.
    /// </summary>
    public virtual bool IsAllowedCharacter(char input) => char.IsNumber(input);

    public abstract bool TryParse(string input, CultureInfo cultureFormat, out TInteger value);

    bool INumericFieldOperations.TryParse(string input, CultureInfo cultureFormat, out object value)
    {
        var result = TryParse(input, cultureFormat, out var realValue);

        value = realValue;
        return result;
    }

    public bool IsTypeAssignable(Type type) => typeof(TInteger).IsAssignableFrom(type);

    public virtual object TransformParsedInputToValue(object parsedInput) => parsedInput;

    public abstract object Convert(object value);
    public abstract object ConvertNullable(object value);

    /// <summary>
    /// Both operands go through Convert first, so a step of another numeric type (such as the
    /// boxed byte Next) adds as a TInteger.
    /// </summary>
    public object Add(object value1, object value2) => (TInteger)Convert(value1) + (TInteger)Convert(value2);

    public object Subtract(object value1, object value2) => (TInteger)Convert(value1) - (TInteger)Convert(value2);

    /// <summary>
    /// Uses the parameterless ToString, so the current culture formats the text, unlike
    /// FormatToInput, which takes an explicit culture.
    /// </summary>
    public virtual object ConvertValueToInput(object value) => value.ToString();

    /// <summary>
    /// precision is ignored, because integers have no decimal places to show.
    /// </summary>
    public virtual string FormatToInput(object input, CultureInfo cultureFormat, uint? precision) =>
        ((TInteger)input).ToString(cultureFormat);

    public abstract TInteger Clamp(TInteger value, TInteger minimum, TInteger maximum);

    /// <summary>
    /// All three arguments must be boxed TInteger. Math.Clamp throws ArgumentException when minimum
    /// is greater than maximum.
    /// </summary>
    object INumericFieldOperations.Clamp(object value, object minimum, object maximum) =>
        Clamp((TInteger)value, (TInteger)minimum, (TInteger)maximum);

    /// <summary>
    /// Always throws, because integers have nothing to round. Callers must check IsFloatingPoint
    /// first.
    /// </summary>
    public object RoundToPrecision(object value, int precision) => throw new InvalidOperationException();
}
