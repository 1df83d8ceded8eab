/*
 * Validator that accepts every value and passes it through unchanged; the generic form takes the
 * value type from T.
 */
namespace ELBELIA.Devices.DeviceProperties;

public class NoOpDevicePropertyValueValidator(Type valueType) : DevicePropertyValueValidator(valueType)
{
    public override object ConvertType(object value)
    {
        return value;
    }

    public override object Coerce(object value)
    {
        return value;
    }

    /// <summary>
    /// Both checks are empty, so nothing here ever throws.
    /// </summary>
    protected override void ValidateType(object? value)
    {
    }

    protected override void ValidateValue(object? value)
    {
    }
}

public class NoOpDevicePropertyValueValidator<T> : NoOpDevicePropertyValueValidator
{
    public NoOpDevicePropertyValueValidator() : base(typeof(T))
    {
    }
}
