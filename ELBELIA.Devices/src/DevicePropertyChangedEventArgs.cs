/*
 * Carries a property change with its old and new values, either typed or as object, and converts
 * the object form to a typed one.
 */
#nullable enable

using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public class DevicePropertyChangedEventArgs<T> : AsyncEventArgs
{
    public DevicePropertyChangedEventArgs(IDeviceProperty property, T oldValue, [MaybeNull] T newValue)
    {
        Property = property;
        OldValue = oldValue;
        NewValue = newValue;
    }

    public T NewValue { get; }

    public T OldValue { get; }
    public IDeviceProperty Property { get; }
}

public class DevicePropertyChangedEventArgs : DevicePropertyChangedEventArgs<object?>
{
    public DevicePropertyChangedEventArgs(IDeviceProperty property, object? oldValue, object? newValue) : base(property, oldValue, newValue)
    {
    }

    public DevicePropertyChangedEventArgs<T> ToTypedArgs<T>()
    {
        object? oldTValue = OldValue;
        object? newTValue = NewValue;

        // Unboxing null to a value type would throw, so null becomes default(T):
        // ToTypedArgs<int>() on old null and new 5 gives 0 and 5. For int? the default is null, so
        // null stays null.
        if (typeof(T).IsValueType)
        {
            if (oldTValue is null)
                oldTValue = default(T)!;
            if (newTValue is null)
                newTValue = default(T)!;
        }

        return new DevicePropertyChangedEventArgs<T>(Property, (T) oldTValue!, (T) newTValue!);
    }
}
