namespace ELBELIA.Devices.DeviceProperties;
using System;
using JetBrains.Annotations;

/// <summary>
/// Defines a value formatter for an enumeration value where that enum uses a <see cref="DisplayAttribute" /> to
/// define formatting metadata.
/// </summary>
public class EnumValueFormatter : IDevicePropertyValueFormatter
{
    /// <summary> The enum type. </summary>
    private readonly Type _enumType;

    /// <summary> Initializes a new instance of the <see cref="EnumValueFormatter" /> class. </summary>
    /// <param name="enumType">The enum type.</param>
    public EnumValueFormatter(Type enumType)
    {
        this._enumType = enumType;
    }

    /// <summary> Gets the value as a string. </summary>
    /// <param name="value">The value.</param>
    /// <param name="unit"> The desired or intended formatting unit, if any. </param>
    /// <returns> The formatted value as a string. </returns>
    public string GetValueAsString([CanBeNull] object? value, Units unit)
    {
        // Null and non-enum values throw instead of producing an empty string, so callers must
        // pass a boxed enum.
        if (value is not Enum enumValue)
        {
            throw new ArgumentException("value is not an enum", nameof(value));
        }

        // Without a display description the member name is used. An undefined numeric value such
        // as 7 prints as "7".
        return enumValue.GetDisplayDescription() ?? enumValue.ToString();
    }

    /// <summary>
    /// This method is not supported by this value formatter.
    /// </summary>
    /// <exception cref="NotSupportedException">Always thrown.</exception>
    public object GetValueFromString(string value)
    {
        // This formatter is display-only; parsing must go through another path.
        throw new NotSupportedException();
    }
}
