namespace ELBELIA.Devices.DeviceProperties;

using System;
using System.ComponentModel;
using System.Globalization;

/// <summary>
/// Provides the ability to validate a value for compliance before actual usage.
/// </summary>
public abstract class DevicePropertyValueValidator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueValidator" /> class.
    /// </summary>
    /// <param name="valueType">Type of the value.</param>
    protected DevicePropertyValueValidator(Type valueType)
    {
        // Every check in ValidateType and ConvertType compares against this exact type, so derived
        // validators must pass the concrete target type, not a base type.
        this.ValueType = valueType;
    }

    /// <summary>
    /// Gets the type of the data that was expected to be validated.
    /// </summary>
    public Type ValueType { get; }

    /// <summary> Coerces the specified value to what it is expected to be. </summary>
    /// <param name="value">The value to coerce.</param>
    /// <returns> An object representing the coerced value. </returns>
    public abstract object? Coerce(object? value);

    /// <summary> Converts an object\'s type to the <see cref="ValueType" />. </summary>
    /// <param name="value">The value to convert to the appropriate type.</param>
    /// <returns> An object typed according to <see cref="ValueType" />. </returns>
    public virtual object? ConvertType(object? value)
    {
        // A null value or one already of the exact type is returned untouched. Anything else goes
        // through Convert.ChangeType, which throws when no conversion exists, for example from a
        // non-numeric string to int.
        if (value is not null && value.GetType() != this.ValueType)
        {
            return Convert.ChangeType(value, this.ValueType);
        }

        return value;
    }

    /// <summary>
    /// Validates the type of the specified value matches expectations and then validates that the value is within the
    /// bounds of expectations.
    /// </summary>
    /// <param name="value">The value to check.</param>
    /// <exception cref="PropertyValueValidationException">
    /// If the value type is unexpected or the value is outside the bounds
    /// of expectations, this exception is thrown.
    /// </exception>
    public void Validate(object? value)
    {
        // Type is checked before value so that ValidateValue implementations can assume the value
        // is of, or convertible to, ValueType.
        this.ValidateType(value);
        this.ValidateValue(value);
    }

    /// <summary> Validates the type of the value object. </summary>
    /// <param name="value">The value to check.</param>
    /// <exception cref="PropertyValueValidationException">
    /// ValueType.Name or value
    /// type was not expected. Expected {0}, but was {1}.
    /// </exception>
    protected virtual void ValidateType(object? value)
    {
        if (this.ValueType.IsValueType)
        {
            // A null can never satisfy a value type, so it is rejected before any conversion is
            // attempted.
            if (value is null)
            {
                throw new PropertyValueValidationException("The value cannot be null when the underlying value type is a value type.");
            }

            if (value.GetType() != this.ValueType)
            {
                // A mismatched type is accepted when its TypeDescriptor converter reports it can
                // convert to ValueType. For example, an int passes for a long ValueType, and the
                // value itself is not converted here.
                var typeConverter = TypeDescriptor.GetConverter(value.GetType());
                if (!typeConverter.CanConvertTo(this.ValueType))
                {
                    throw new PropertyValueValidationException(
                        string.Format(CultureInfo.InvariantCulture, "The value type was not expected. Expected {0}, but was {1}", this.ValueType.Name, value.GetType().Name));
                }
            }
        }
        else if (value is not null && !this.ValueType.IsInstanceOfType(value))
        {
            // For reference types, null passes this check; only a non-null value of an unrelated
            // type is rejected.
            throw new PropertyValueValidationException(
                string.Format(CultureInfo.InvariantCulture, "The value type was not expected. Expected {0}, but was {1}", this.ValueType.Name, value.GetType().Name));
        }
    }

    /// <summary>
    /// Performs the actual enforcement of bounds and other value validations.
    /// </summary>
    /// <param name="value">The value being validated.</param>
    protected abstract void ValidateValue(object? value);
}
