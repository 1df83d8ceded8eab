/*
 * Range validators for numbers, one for int and one generic over comparable value types. Each
 * keeps a minimum, a maximum and a nonzero step. Coerce clamps values into the range, and
 * ValidateValue throws PropertyValueValidationException when a value lies outside it.
 */
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.DeviceProperties;

public class NumericPropertyValueValidator : DevicePropertyValueValidator
{
    private int _incrementSize = 1;

    public NumericPropertyValueValidator(int minimumValue, int maximumValue) : base(typeof(int))
    {
        // The bounds may be equal; only a maximum below the minimum is rejected.
        if (maximumValue < minimumValue)
        {
            throw new ArgumentException(Resource.TheMaximumValueCannotBeLessTheMinimumValue);
        }

        if (minimumValue > maximumValue)
        {
            throw new ArgumentException(Resource.TheMinimumValueCannotBeLessTheMinimumValue);
        }

        MinimumValue = minimumValue;
        MaximumValue = maximumValue;
    }

    public int IncrementSize
    {
        get => _incrementSize;
        set
        {
            // Only zero is rejected; a negative step is stored as given.
            if (value == 0)
            {
                throw new InvalidOperationException(Resource
                    .NumericPropertyValueValidator_IncrementSize_The_step_size_cannot_be_set_to_0);
            }

            _incrementSize = value;
        }
    }

    /// <summary>
    /// The bounds can be set after construction, and they are not checked against each other again.
    /// </summary>
    public int MaximumValue { get; set; }
    public int MinimumValue { get; set; }

    public override object Coerce(object value)
    {
        // Convert.ToInt32 accepts strings and other numeric types, so with bounds 0 and 10 the
        // input "15" becomes 15 and is clamped to 10.
        var number = Convert.ToInt32(value);
        if (number < MinimumValue)
        {
            return MinimumValue;
        }

        if (number > MaximumValue)
        {
            return MaximumValue;
        }

        return number;
    }


    protected override void ValidateValue(object value)
    {
        // The value must already be a boxed int, because this cast does no conversion.
        if ((int)value > MaximumValue)
        {
            throw new PropertyValueValidationException(Resource.TheValueIsGreaterThanTheMaximumAllowedValue);
        }

        if ((int)value < MinimumValue)
        {
            throw new PropertyValueValidationException(Resource.TheValueIsLessThanTheMinimumAllowedValue);
        }
    }
}

public class NumericPropertyValueValidator<T> : DevicePropertyValueValidator where T : struct, IComparable<T>
{
    private T _incrementSize;

    public NumericPropertyValueValidator(T minimumValue, T maximumValue) : base(typeof(T))
    {
        if (maximumValue.CompareTo(minimumValue) < 0)
        {
            throw new ArgumentException(Resource.TheMaximumValueCannotBeLessTheMinimumValue);
        }

        if (minimumValue.CompareTo(maximumValue) > 0)
        {
            throw new ArgumentException(Resource.TheMinimumValueCannotBeLessTheMinimumValue);
        }

        MinimumValue = minimumValue;
        MaximumValue = maximumValue;
        // The default step of one is built through the base ConvertType so that it has type T.
        _incrementSize = (T)ConvertType(1);
    }

    public T IncrementSize
    {
        get => _incrementSize;
        set
        {
            var zero = (T)ConvertType(0);
            if (value.CompareTo(zero) == 0)
            {
                throw new InvalidOperationException(Resource
                    .NumericPropertyValueValidator_IncrementSize_The_step_size_cannot_be_set_to_0);
            }

            _incrementSize = value;
        }
    }

    public virtual T MaximumValue { get; set; }
    public virtual T MinimumValue { get; set; }

    public override object Coerce(object value)
    {
        // The input is converted to T through the base ConvertType before it is compared with the
        // bounds.
        var number = (T)ConvertType(value);

        if (number.CompareTo(MinimumValue) < 0)
        {
            return MinimumValue;
        }

        if (number.CompareTo(MaximumValue) > 0)
        {
            return MaximumValue;
        }

        return number;
    }


    protected override void ValidateValue(object value)
    {
        // Text is tried first as a long and then as a double, using the current culture; text that
        // parses as neither is passed on unchanged.
        if (value is string s)
        {
            if (long.TryParse(s, out var longValue))
            {
                value = longValue;
            }
            else if (double.TryParse(s, out var doubleValue))
            {
                value = doubleValue;
            }
        }

        var number = (T)ConvertType(value);
        if (number.CompareTo(MinimumValue) < 0)
        {
            throw new PropertyValueValidationException(Resource.TheValueIsLessThanTheMinimumAllowedValue);
        }

        if (number.CompareTo(MaximumValue) > 0)
        {
            throw new PropertyValueValidationException(Resource.TheValueIsGreaterThanTheMaximumAllowedValue);
        }

        // Type checking runs only after the range checks, and it receives the parsed number rather
        // than the original text.
        base.ValidateType(value);
    }
}
