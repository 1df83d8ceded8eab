/*
 * Bounds the length of string values, truncating long text in Coerce and rejecting text outside
 * the bounds in ValidateValue.
 */
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.DeviceProperties;

public class TextPropertyValueValidator : DevicePropertyValueValidator
{
    public TextPropertyValueValidator(int minimumLength, int maximumLength) : base(typeof(string))
    {
        MinimumLength = minimumLength;
        MaximumLength = maximumLength;
    }


    public int MaximumLength { get; }
    public int MinimumLength { get; }

    public override object Coerce(object value)
    {
        if (value is not string text)
        {
            return null;
        }

        // With MaximumLength 5, "abcdefg" becomes "abcde"; text shorter than the minimum is not
        // padded, and non-strings coerce to null.
        return text.Length > MaximumLength ? text.Substring(0, MaximumLength) : text;
    }


    protected override void ValidateValue(object value)
    {
        // Non-string values, null included, pass without any check.
        if (value is not string text)
        {
            return;
        }
        
        if (text.Length > MaximumLength)
        {
            throw new PropertyValueValidationException(Resource.TheValueIsGreaterThanTheMaximumAllowedValue);
        }

        if (text.Length < MinimumLength)
        {
            throw new PropertyValueValidationException(Resource.TheValueIsLessThanTheMinimumAllowedValue);
        }
    }
}
