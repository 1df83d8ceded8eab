/*
 * Pick list over a fixed set of strings, where each value is the string itself and int conversions
 * are not supported.
 */
using System.Collections.ObjectModel;

namespace ELBELIA.Devices.DeviceProperties;

public class StringPickList : PickListValueFormatter
{
    public StringPickList(IEnumerable<string> values)
    {
        // The values are copied once, so later changes to the source sequence are not seen; the
        // ObservableCollection raises notifications when the list itself is edited.
        PickListValues = new
            ObservableCollection<string>(values.ToList());
    }

    public override IList<string> PickListValues { get; }

    public override int? GetValueAsInt(object value)
    {
        throw new NotSupportedException();
    }

    public override string GetValueAsString(object value, Units unit)
    {
        return value?.ToString() ?? string.Empty;
    }

    public override object GetValueFromInt(int value)
    {
        throw new NotSupportedException();
    }

    public override object GetValueFromString(string value)
    {
        return value;
    }
}
