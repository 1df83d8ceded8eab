/*
 * Implements the untyped INumericFieldOperations contract for floating-point types. Explicit
 * interface members unbox their object arguments to TFloatingPoint and forward them to typed
 * abstract members, which the double and float subclasses implement. Character filtering, parse
 * boxing and arithmetic live here. Range, step size, formatting, clamping and rounding come from
 * the subclass.
 */
using System.Globalization;
using System.Numerics;

namespace DorneBex.Wpf.Controls;

public abstract class FloatingPointOperationsBase<TFloatingPoint> : INumericFieldOperations
    where TFloatingPoint : IComparable, IConvertible, ISpanFormattable, IComparable<TFloatingPoint>,
    IEquatable<TFloatingPoint>, IBinaryFloatingPointIeee754<TFloatingPoint>, IMinMaxValue<TFloatingPoint>,
    IUtf8SpanFormattable
{
    public bool IsNullable => false;
    public abstract object Next { get; }
    /// <summary>
    /// This step is boxed as a float whatever TFloatingPoint is. Add converts it before adding, so
    /// a step of 1 also works for double.
    /// </summary>
    public virtual object DefaultStep => 1f;
    
    public abstract object HardMinimum { get; }
    public abstract object HardMaximum { get; }

    public bool IsFloatingPoint => true;

    /// <summary>
    /// Each character is checked alone against the current culture's negative sign and decimal
    /// separator, so misplaced or repeated signs are left for TryParse to reject. A sign or
    /// separator longer than one character never matches. char.IsNumber also admits non-ASCII
    /// numeric characters.
    /// </summary>
    public virtual bool IsAllowedCharacter(char input)
    {
        var str = input.ToString();
        return str == CultureInfo.CurrentCulture.NumberFormat.NegativeSign ||
               str == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator || char.IsNumber(input);
    }

    public abstract bool TryParse(string input, CultureInfo cultureFormat, out TFloatingPoint value);

    /// <summary>
    /// The out value is assigned even when parsing fails, so callers must test the returned bool
    /// before using it.
    /// </summary>
    bool INumericFieldOperations.TryParse(string input, CultureInfo cultureFormat, out object value)
    {
        var result = TryParse(input, cultureFormat, out var realValue);

        value = realValue;
        return result;
    }

    /// <summary>
    /// Only types assignable to TFloatingPoint pass, so for double, typeof(int) is rejected.
    /// </summary>
    public bool IsTypeAssignable(Type type) => typeof(TFloatingPoint).IsAssignableFrom(type);

    public virtual object TransformParsedInputToValue(object parsedInput) => parsedInput;

    public abstract object Convert(object value);
    public abstract object ConvertNullable(object value);

    /// <summary>
    /// Both operands go through Convert first, so a step of another numeric type (such as the
    /// boxed byte Next) adds as a TFloatingPoint.
    /// </summary>
    public object Add(object value1, object value2) => (TFloatingPoint)Convert(value1) + (TFloatingPoint)Convert(value2);

    public object Subtract(object value1, object value2) => (TFloatingPoint)Convert(value1) - (TFloatingPoint)Convert(value2);

    public abstract object ConvertValueToInput(object value);

    public abstract string FormatToInput(TFloatingPoint input, CultureInfo cultureFormat, uint? precision);

    string INumericFieldOperations.FormatToInput(object input, CultureInfo cultureFormat, uint? precision) =>
        FormatToInput((TFloatingPoint)input, cultureFormat, precision);

    public abstract TFloatingPoint Clamp(TFloatingPoint value, TFloatingPoint minimum, TFloatingPoint maximum);

    /// <summary>
    /// All three arguments are unboxed as TFloatingPoint, so each must already be that exact boxed
    /// type. A boxed int bound throws InvalidCastException unless it is passed through Convert
    /// first.
    /// </summary>
    object INumericFieldOperations.Clamp(object value, object minimum, object maximum) =>
        Clamp((TFloatingPoint)value, (TFloatingPoint)minimum, (TFloatingPoint)maximum);

    public abstract TFloatingPoint RoundToPrecision(TFloatingPoint value, int precision);

    object INumericFieldOperations.RoundToPrecision(object value, int precision) =>
        RoundToPrecision((TFloatingPoint)value, precision);
}
