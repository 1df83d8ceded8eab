/*
 * Adapts a non-nullable operations type so that a field can hold null. It creates one inner
 * instance and forwards almost every member to it. Null is handled only in Convert,
 * ConvertNullable, ConvertValueToInput and IsTypeAssignable. Every other member hands its
 * arguments to the inner operations unchanged.
 */
using System.Globalization;

namespace DorneBex.Wpf.Controls;

public class NullableOperationsWrapper<TNumericFieldOperations> : INumericFieldOperations
    where TNumericFieldOperations : INumericFieldOperations, new()
{
    /// <summary>
    /// Created once per wrapper through the new() constraint, and never replaced afterwards.
    /// </summary>
    protected readonly TNumericFieldOperations _operations = new();

    public bool IsNullable => true;
    public virtual object? HardMinimum => _operations.HardMinimum;
    public virtual object? HardMaximum => _operations.HardMaximum;

    public virtual object? Next => _operations.Next;
    public virtual object? DefaultStep => _operations.DefaultStep;

    public virtual bool IsFloatingPoint => _operations.IsFloatingPoint;

    public virtual bool IsAllowedCharacter(char input) => _operations.IsAllowedCharacter(input);

    public virtual bool TryParse(string input, CultureInfo cultureFormat, out object? value) =>
        _operations.TryParse(input, cultureFormat, out value);

    /// <summary>
    /// A null type counts as assignable, because the field may hold no value.
    /// </summary>
    public virtual bool IsTypeAssignable(Type type) => type is null || _operations.IsTypeAssignable(type);

    /// <summary>
    /// A non-null value goes through the inner ConvertNullable, which returns the converted value
    /// boxed.
    /// </summary>
    public virtual object Convert(object value) => value is null ? null! : _operations.ConvertNullable(value);
    public virtual object? ConvertNullable(object? value) => value is null ? null : _operations.ConvertNullable(value);

    public virtual object? TransformParsedInputToValue(object? parsedInput) =>
        _operations.TransformParsedInputToValue(parsedInput!);

    /// <summary>
    /// Null shows as an empty input, and any other value is formatted by the inner operations.
    /// </summary>
    public virtual object? ConvertValueToInput(object? value) =>
        value is null ? string.Empty : _operations.ConvertValueToInput(value);

    public virtual string FormatToInput(object input, CultureInfo cultureFormat, uint? precision) =>
        _operations.FormatToInput(input, cultureFormat, precision);

    /// <summary>
    /// Nulls reach the inner Convert. With the integer operations shown, System.Convert maps null
    /// to 0, so Add(null, (byte)1) gives 1.
    /// </summary>
    public virtual object? Add(object value1, object value2) => _operations.Add(value1, value2);
    public virtual object? Subtract(object value1, object value2) => _operations.Subtract(value1, value2);

    /// <summary>
    /// The bounds are forwarded as they are. The inner explicit Clamp unboxes them, so each must be
    /// a non-null boxed value of the inner type.
    /// </summary>
    public virtual object? Clamp(object value, object? minimum, object? maximum) =>
        _operations.Clamp(value, minimum, maximum);

    public virtual object? RoundToPrecision(object? value, int precision) =>
        _operations.RoundToPrecision(value, precision);
}
