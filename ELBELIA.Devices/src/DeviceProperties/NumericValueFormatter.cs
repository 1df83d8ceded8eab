/*
 * Formats integers for display with the current culture and an optional .NET format string, and
 * parses user text back to an int.
 */
using System.Globalization;

namespace ELBELIA.Devices.DeviceProperties;

public class NumericValueFormatter : IDevicePropertyValueFormatter
{
    public string FormatString { get; set; }

    public string GetValueAsString(object value, Units units)
    {
        var number = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(FormatString)
            ? number.ToString(CultureInfo.CurrentCulture)
            : number.ToString(FormatString, CultureInfo.CurrentCulture);
    }

    public object GetValueFromString(string value)
    {
        return int.Parse(value, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// This is a single shared instance, so setting FormatString on it affects every user of
    /// Default.
    /// </summary>
    public static NumericValueFormatter Default { get; } = new();
}
