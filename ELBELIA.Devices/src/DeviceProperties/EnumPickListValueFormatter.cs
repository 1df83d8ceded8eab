/*
 * Maps the values of enum T to display texts and back for a pick list. The lookup table and the
 * visible list are each built on first use and then cached, so display texts are computed once per
 * instance. Lookups by text accept either the display text or the enum member name.
 */
namespace ELBELIA.Devices.DeviceProperties;

public class EnumPickListValueFormatter<T> : PickListValueFormatter
{
    private readonly Func<T, string> _displayConvertFunc;


    private readonly Array _enumValues;
    private readonly Func<T, bool> _shouldDisplayFunc;
    private Dictionary<T, string> _dictionary;
    private IList<string> _pickListValues;


    protected EnumPickListValueFormatter()
    {
        _enumValues = Enum.GetValues(typeof(T));
        _shouldDisplayFunc = OnShouldDisplay;
    }

    /// <summary>
    /// The filter passed here replaces the OnShouldDisplay default; when it is null, every value is
    /// listed.
    /// </summary>
    public EnumPickListValueFormatter(Func<T, string> displayConvertFunc, Func<T, bool> shouldDisplayFunc = null) :
        this()
    {
        _displayConvertFunc = displayConvertFunc;
        _shouldDisplayFunc = shouldDisplayFunc;
    }

    public override IList<string> PickListValues => _pickListValues ?? (_pickListValues = GetPickListDisplayValues());

    private Dictionary<T, string> PickListValueDictionary => _dictionary ?? (_dictionary = CreateDictionary());

    public override int? GetValueAsInt(object value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is string valueString)
        {
            foreach (var valuePair in PickListValueDictionary)
            {
                // A string matches either a display text or a member name, and case must match
                // exactly.
                if (valueString == valuePair.Value || valueString == valuePair.Key.ToString())
                {
                    return Convert.ToInt32(valuePair.Key);
                }
            }
        }

        // Only a value of exactly type T is converted here; an int or a value of another enum type
        // returns null.
        if (value.GetType() == typeof(T))
        {
            return Convert.ToInt32(value);
        }


        return null;
    }

    public override string GetValueAsString(object value, Units unit)
    {
        if (value is null)
        {
            return null;
        }

        foreach (var enumPair in PickListValueDictionary)
        {
            if (value.Equals(enumPair.Value) || value.Equals(enumPair.Key))
            {
                return enumPair.Value;
            }
        }

        // Values that match no entry are shown with Convert.ToString, so an undefined enum number
        // such as 7 prints as "7".
        return Convert.ToString(value);
    }


    public override object GetValueFromInt(int value)
    {
        // Unboxing an int as T succeeds only when the enum's underlying type is int; any other
        // underlying type throws InvalidCastException.
        return (T)(object)value;
    }

    public override object GetValueFromString(string value)
    {
        if (value is null)
        {
            return null;
        }

        foreach (var enumPair in PickListValueDictionary)
        {
            var key = enumPair.Key.ToString();
            if (value.Equals(enumPair.Value) || value.Equals(key))
            {
                return enumPair.Key;
            }
        }

        // Unknown text yields default(T), the enum's zero value, rather than null.
        return default(T);
    }

    protected virtual string GetDisplayValue(T enumValue)
    {
        return _displayConvertFunc != null
            ? _displayConvertFunc(enumValue)
            : Convert.ToString(enumValue);
    }

    protected virtual bool OnShouldDisplay(T arg)
    {
        return true;
    }

    private Dictionary<T, string> CreateDictionary()
    {
        var enumLookups = new Dictionary<T, string>();
        // Each enum value becomes a key; Dictionary.Add throws if two members share one numeric
        // value.
        foreach (var value in _enumValues)
        {
            var enumValue = (T)value;
            var enumDisplayText = GetDisplayValue(enumValue);
            enumLookups.Add(enumValue, enumDisplayText);
        }

        return enumLookups;
    }

    private IList<string> GetPickListDisplayValues()
    {
        return PickListValueDictionary.Where(item => _shouldDisplayFunc is null || _shouldDisplayFunc(item.Key))
            .Select(item => item.Value)
            .ToList();
    }
}
