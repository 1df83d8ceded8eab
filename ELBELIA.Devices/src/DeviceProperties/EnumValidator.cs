namespace ELBELIA.Devices.DeviceProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
/// Ensures compliance with standard enumeration values.
/// </summary>
/// <typeparam name="T">The enumeration type being validated.</typeparam>
public class EnumValidator<T> : DevicePropertyValueValidator
    where T : struct
{
    /// <summary>
    /// An array of values that are explicitly defined in enumeration, but are disallowed for the property in question.
    /// </summary>
    private readonly T[]? _disallowed;

    /// <summary>
    /// The value that will be returned when during coercion.
    /// </summary>
    private readonly T _fallback;

    /// <summary>
    /// Initializes a new instance of the <see cref="EnumValidator{T}"/> class.
    /// </summary>
    public EnumValidator()
        : base(typeof(T))
    {
        // The default of an enum is its zero value, which may not be a defined member.
        this._fallback = default;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EnumValidator{T}"/> class.
    /// </summary>
    /// <param name="fallback">The value that will be returned when during coercion.</param>
    public EnumValidator(T fallback)
        : base(typeof(T))
    {
        this._fallback = fallback;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EnumValidator{T}"/> class.
    /// </summary>
    /// <param name="disallowed">A list of values that are explicitly defined in enumeration, but are disallowed for the property in question.</param>
    public EnumValidator(IEnumerable<T> disallowed)
        : base(typeof(T))
    {
        // The sequence is copied once, so later changes to the caller's collection do not affect
        // validation. A null argument throws here.
        this._disallowed = disallowed.ToArray();
    }

    /// <summary> When overridden in a derived class, coerces the specified value to what it is expected to be. </summary>
    /// <param name="value">The value to coerce.</param>
    /// <returns> An object representing the coerced value. </returns>
    public override object? Coerce(object? value)
    {
        if (value is T)
        {
            return value;
        }

        if (value is string stringValue)
        {
            // A failed parse, or a parsed value that is not a defined member, falls through to
            // ChangeType.
            if (Enum.TryParse(stringValue, out T parsedValue) && Enum.IsDefined(typeof(T), parsedValue))
            {
                return parsedValue;
            }
        }

        try
        {
            // ChangeType to an enum type normally throws, so most non-T inputs, including null,
            // end up as the fallback.
            return Convert.ChangeType(value, typeof(T));
        }
        catch (Exception)
        {
            // Coerce never throws; any failure yields the fallback chosen at construction.
            return this._fallback;
        }
    }

    /// <summary>
    /// Performs the actual enforcement of bounds and other value validations.
    /// </summary>
    /// <param name="value">The value being validated.</param>
    protected override void ValidateValue(object? value)
    {
        try
        {
            // IsDefined throws on null or on an underlying type that does not match. The catch
            // below rewraps this, so callers always see PropertyValueValidationException.
            if (!Enum.IsDefined(typeof(T), value!))
            {
                value = Convert.ChangeType(value, typeof(T));

                if (!Enum.IsDefined(typeof(T), value!))
                {
                    throw new PropertyValueValidationException($"{value} is not a defined {typeof(T)} enum value");
                }
            }

            // The disallowed list is only set by its own constructor, so a validator with a custom
            // fallback never has one.
            if (this._disallowed is not null && this._disallowed.Contains((T)value!))
            {
                throw new PropertyValueValidationException($"Value {value} is disallowed for this usage.");
            }
        }
        catch (Exception ex)
        {
            // Validation errors thrown above are wrapped once more; the message is kept and the
            // original becomes the inner exception.
            throw new PropertyValueValidationException(ex.Message, ex);
        }
    }
}
