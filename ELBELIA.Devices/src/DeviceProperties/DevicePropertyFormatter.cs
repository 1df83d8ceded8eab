/*
 * Converts device property values and unit labels between a property's device (default) unit and
 * the unit system chosen by the process-wide DisplayUnits setting, in both directions. Each method
 * switches on DisplayUnits. Metric and English go through the property's DevicePropertyUnits:
 * forward through ConvertToMetric/ConvertToEnglish, and back through UnitConverter from the metric
 * or English unit to DefaultUnit. DeviceDefault and None pass values through unchanged.
 * DisplayUnits is static, so changing it changes the result of every later call, and listeners
 * learn of a change through DisplayUnitsChanged. Where no units object is given, several methods
 * substitute one built on Unit.None for all three units.
 */
using System;
using System.ComponentModel;
using DorneBex.Core.Units;

namespace ELBELIA.Devices.DeviceProperties;

public static class DevicePropertyFormatter
{
    /// <summary>
    /// Shared by every caller in the process; until first set it holds default(Units), the enum's
    /// zero value.
    /// </summary>
    private static Units _displayUnits;

    public static Units DisplayUnits
    {
        get => _displayUnits;
        // The field is written before the event fires, so handlers already see the new mode;
        // assigning the current mode again raises nothing.
        set
        {
            var original = _displayUnits;
            _displayUnits = value;
            if (original != _displayUnits)
            {
                RaiseDisplayUnitsChanged();
            }
        }
    }

    /// <summary>
    /// Raised with a null sender and EventArgs.Empty because the class is static, so handlers must
    /// read DisplayUnits again to learn the new mode. Being a static event, it keeps every
    /// subscriber reachable until that subscriber unsubscribes.
    /// </summary>
    public static event EventHandler DisplayUnitsChanged;

    /// <summary>
    /// Takes a value as the user sees it and converts it into the property's DefaultUnit: from
    /// MetricUnit under Metric, from EnglishUnit under English, and unchanged under DeviceDefault
    /// and None. Any other enum value throws ArgumentOutOfRangeException.
    /// </summary>
    public static object ConvertBackToDeviceUnits(object value, DevicePropertyUnits devicePropertyUnits)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);

        switch (DisplayUnits)
        {
            case Units.Metric:
                var metricConovertedValue = UnitConverter.ConvertValue(value, devicePropertyUnits.MetricUnit, devicePropertyUnits.DefaultUnit);

                // A boxed double input comes back as a boxed double whatever type the converter
                // returned, so callers that cast the result to double keep working; other input
                // types get the converter's result as is.
                if (value is double)
                {
                    return Convert.ToDouble(metricConovertedValue);
                }

                return metricConovertedValue;
            case Units.English:

                var englishConvertedValue =
                    UnitConverter.ConvertValue(value, devicePropertyUnits.EnglishUnit, devicePropertyUnits.DefaultUnit);

                // Same double coercion as the Metric branch, for the same reason.
                if (value is double)
                {
                    return Convert.ToDouble(englishConvertedValue);
                }

                return englishConvertedValue;
            case Units.DeviceDefault:
                return value;
            case Units.None:
                return value;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The double and decimal overloads do the same conversion without boxing, so they need no
    /// coercion of the result.
    /// </summary>
    public static double ConvertBackToDeviceUnits(double value, DevicePropertyUnits devicePropertyUnits)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);

        switch (DisplayUnits)
        {
            case Units.Metric:
                return UnitConverter.ConvertValue(value, devicePropertyUnits.MetricUnit, devicePropertyUnits.DefaultUnit);

            case Units.English:

                return UnitConverter.ConvertValue(value, devicePropertyUnits.EnglishUnit,
                    devicePropertyUnits.DefaultUnit);
            case Units.DeviceDefault:
                return value;
            case Units.None:
                return value;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public static decimal ConvertBackToDeviceUnits(decimal value, DevicePropertyUnits devicePropertyUnits)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);

        switch (DisplayUnits)
        {
            case Units.Metric:
                return UnitConverter.ConvertValue(value, devicePropertyUnits.MetricUnit, devicePropertyUnits.DefaultUnit);

            case Units.English:
                return UnitConverter.ConvertValue(value, devicePropertyUnits.EnglishUnit,
                    devicePropertyUnits.DefaultUnit);
            case Units.DeviceDefault:
                return value;
            case Units.None:
                return value;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Returns the long name of the unit the current mode shows. Mode None yields an empty string
    /// rather than the name of DefaultUnit.
    /// </summary>
    public static string ConvertToDisplayUnitsLong(DevicePropertyUnits devicePropertyUnits)
    {
        switch (DisplayUnits)
        {
            case Units.Metric:
                return devicePropertyUnits.MetricUnit.ToLongString();
            case Units.English:
                return devicePropertyUnits.EnglishUnit.ToLongString();
            case Units.DeviceDefault:
                return devicePropertyUnits.DefaultUnit.ToLongString();
            case Units.None:
                return string.Empty;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Short-label counterpart of ConvertToDisplayUnitsLong: a null units object yields null, and
    /// mode None yields an empty string.
    /// </summary>
    public static string ConvertToDisplayUnitsShort(DevicePropertyUnits devicePropertyUnits)
    {
        if (devicePropertyUnits == null)
        {
            return null;
        }

        switch (DisplayUnits)
        {
            case Units.Metric:
                return devicePropertyUnits.MetricUnit.ToShortString();
            case Units.English:
                return devicePropertyUnits.EnglishUnit.ToShortString();
            case Units.DeviceDefault:
                return devicePropertyUnits.DefaultUnit.ToShortString();
            case Units.None:
                return string.Empty;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Formats the property's current Value with the property's own Formatter and units; the next
    /// overload formats a value passed in by the caller with the same property's settings.
    /// </summary>
    public static string GetConvertedValueAsStringInDisplayUnits(IDeviceProperty property)
    {
        return GetConvertedValueAsStringInDisplayUnits(property.Formatter, property.DevicePropertyUnits, property.Value);
    }

    public static string GetConvertedValueAsStringInDisplayUnits(IDeviceProperty property, object value)
    {
        return GetConvertedValueAsStringInDisplayUnits(property.Formatter, property.DevicePropertyUnits, value);
    }

    /// <summary>
    /// Falls through four cases. A null value gives null. No formatter and no units gives
    /// value.ToString(). Units without a formatter convert the value for Metric/English and call
    /// ToString on the result. Otherwise the value is converted and handed to the formatter
    /// together with DisplayUnits, so the formatter can choose its own layout for each mode.
    /// </summary>
    public static string GetConvertedValueAsStringInDisplayUnits(
        IDevicePropertyValueFormatter formatter,
        DevicePropertyUnits devicePropertyUnits, object value)
    {
        if (value == null)
        {
            return null;
        }

        if (formatter == null && devicePropertyUnits == null)
        {
            return value.ToString();
        }

        if (formatter == null)
        {
            // This switch has a catch-all arm that prints the raw value, so unlike the switch
            // below it never throws for an unexpected mode.
            return DisplayUnits switch
            {
                Units.Metric   => devicePropertyUnits!.ConvertToMetric(value).ToString(),
                Units.English  => devicePropertyUnits!.ConvertToEnglish(value).ToString(),
                _              => value.ToString(),
            };
        }

        // Reached only when a formatter is present; the substitute units let conversion run for a
        // property that has a formatter but no units.
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);

        switch (DisplayUnits)
        {
            case Units.Metric:
                return formatter.GetValueAsString(devicePropertyUnits.ConvertToMetric(value), DisplayUnits);

            case Units.English:
                return formatter.GetValueAsString(devicePropertyUnits.ConvertToEnglish(value), DisplayUnits);
            case Units.DeviceDefault:
            case Units.None:
                return formatter.GetValueAsString(value, DisplayUnits);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// format is a numeric format string applied through double.ToString in the current culture. A
    /// null value yields an empty string here, whereas the formatter overload returns null.
    /// </summary>
    public static string GetConvertedValueAsStringInDisplayUnits([LocalizableAttribute(false)] string format,
        DevicePropertyUnits devicePropertyUnits, object value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // Without units only a boxed double is formatted; any other type, for example an int 5,
        // prints as "5" and the format string is ignored.
        if (devicePropertyUnits == null)
        {
            if (value is double)
            {
                return ((double)value).ToString(format, System.Globalization.CultureInfo.CurrentCulture);
            }

            return value.ToString();
        }


        switch (DisplayUnits)
        {
            case Units.Metric:
                return Convert.ToDouble(devicePropertyUnits.ConvertToMetric(value),
                    System.Globalization.CultureInfo.CurrentCulture).ToString(format,
                    System.Globalization.CultureInfo.CurrentCulture);

            case Units.English:
                return Convert.ToDouble(devicePropertyUnits.ConvertToEnglish(value),
                    System.Globalization.CultureInfo.CurrentCulture).ToString(format,
                    System.Globalization.CultureInfo.CurrentCulture);
            // DeviceDefault and None skip the format string entirely and print the raw value.
            case Units.DeviceDefault:
            case Units.None:
                return value.ToString();
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Boxed forward conversion from DefaultUnit into the unit the current mode shows, with a null
    /// units object replaced by the Unit.None substitute.
    /// </summary>
    public static object GetConvertedValueInDisplayUnits(DevicePropertyUnits devicePropertyUnits, object value)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);

        var convertedValue = DisplayUnits switch
        {
            Units.Metric => devicePropertyUnits.ConvertToMetric(value),
            Units.English => devicePropertyUnits.ConvertToEnglish(value),
            Units.DeviceDefault or Units.None => value,
            _ => throw new ArgumentOutOfRangeException(),
        };

        // When conversion changed the runtime type, the result is normalised to double. For
        // example, a boxed int 5 whose conversion comes back as a boxed decimal is returned as the
        // double 5.0. A conversion that keeps the type is returned untouched, and null on either
        // side skips this step.
        if (value != null && convertedValue != null && value.GetType() != convertedValue.GetType())
        {
            // A result that cannot become a double is written to the trace listeners and returned
            // as the converter produced it, so the caller may still receive a non-double.
            try
            {
                return Convert.ToDouble(convertedValue);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Failed to unit convert to double", e.Message);
            }
        }

        return convertedValue;
    }

    /// <summary>
    /// The int, double and decimal overloads convert from DefaultUnit through the matching typed
    /// overload on DevicePropertyUnits, without boxing.
    /// </summary>
    public static int GetConvertedValueInDisplayUnits(DevicePropertyUnits devicePropertyUnits, int value)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);
        switch (DisplayUnits)
        {
            case Units.Metric:
                return devicePropertyUnits.ConvertToMetric(value);

            case Units.English:
                return devicePropertyUnits.ConvertToEnglish(value);
            case Units.DeviceDefault:
            case Units.None:
                return value;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public static double GetConvertedValueInDisplayUnits(DevicePropertyUnits devicePropertyUnits, double value)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);
        switch (DisplayUnits)
        {
            case Units.Metric:
                return devicePropertyUnits.ConvertToMetric(value);

            case Units.English:
                return devicePropertyUnits.ConvertToEnglish(value);
            case Units.DeviceDefault:
            case Units.None:
                return value;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public static decimal GetConvertedValueInDisplayUnits(DevicePropertyUnits devicePropertyUnits, decimal value)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);
        switch (DisplayUnits)
        {
            case Units.Metric:
                return devicePropertyUnits.ConvertToMetric(value);

            case Units.English:
                return devicePropertyUnits.ConvertToEnglish(value);
            case Units.DeviceDefault:
            case Units.None:
                return value;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Returns the unit values are shown in. DeviceDefault and None both yield DefaultUnit, so
    /// under None a caller gets the device unit here but an empty string from the label methods.
    /// </summary>
    public static DorneBex.Core.Units.Unit GetDisplayUnit(DevicePropertyUnits devicePropertyUnits)
    {
        devicePropertyUnits ??= new DevicePropertyUnits(Unit.None);
        switch (DisplayUnits)
        {
            case Units.Metric:
                return devicePropertyUnits.MetricUnit;

            case Units.English:
                return devicePropertyUnits.EnglishUnit;
            case Units.DeviceDefault:
                return devicePropertyUnits.DefaultUnit;
            case Units.None:
                return devicePropertyUnits.DefaultUnit;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Null-conditional invoke, so raising the event with no subscribers does nothing.
    /// </summary>
    private static void RaiseDisplayUnitsChanged()
    {
        DisplayUnitsChanged?.Invoke(null, EventArgs.Empty);
    }
}
