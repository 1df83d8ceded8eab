/*
 * Validates strings with an optional caller-supplied predicate and optional length bounds, and
 * coerces only through an optional function.
 */
namespace ELBELIA.Devices.DeviceProperties;

public class StringPropertyValueValidator : DevicePropertyValueValidator
{
    private readonly Func<object, string> _coerceFunc;
    private readonly Func<string, bool> _validator;

    public StringPropertyValueValidator(Func<string, bool> validator = null, Func<object, string> coerceFunc = null)
        : base(typeof(string))
    {
        _validator = validator;
        _coerceFunc = coerceFunc;
    }

    public int? MaxLength { get; set; }
    public int? MinLength { get; set; }

    public override object Coerce(object value)
    {
        // Without a coercion function, every Coerce call throws NotSupportedException.
        return _coerceFunc != null ? _coerceFunc(value) : throw new NotSupportedException("No coersion function found");
    }


    protected override void ValidateValue(object value)
    {
        // Convert.ToString turns null into an empty string, so null is measured as length zero.
        var valueString = Convert.ToString(value);

        if (_validator is not null)
        {
            var result = _validator(valueString);
            if (!result)
            {
                // The predicate runs before the length checks, and when it fails the exception
                // carries no message.
                throw new PropertyValueValidationException();
            }
        }

        if (MinLength.HasValue)
        {
            // With MinLength 3, "ab" has length 2 and throws; a bound that is not set skips its
            // check.
            if (valueString.Length < MinLength)
            {
                throw new PropertyValueValidationException("Value is less than the minimum length");
            }
        }

        if (MaxLength.HasValue)
        {
            if (valueString.Length > MaxLength)
            {
                throw new PropertyValueValidationException("Value is greater than the maximum length");
            }
        }
    }
}
