/*
 * Sets a timeout dependency's IsHalted from a predicate that is re-run on a device property each
 * time that property receives a value.
 */
using ELBELIA.Devices.DeviceProperties;

using DorneBex.Core;

namespace ELBELIA.Devices.VCG;

public class DevicePropertyTimeoutDependency<T> : DevicePropertyTimeoutDependency
{
    /// <summary>
    /// The predicate is called on the typed property captured from the constructor, not on the
    /// argument passed in.
    /// </summary>
    public DevicePropertyTimeoutDependency(DeviceProperty<T> property, Predicate<DeviceProperty<T>> expression) : base(property, prop =>
    {
        return expression(property);
    })
    {
    }
}

public class DevicePropertyTimeoutDependency : TimeoutDependency
{
    private readonly Predicate<DeviceProperty>? _expression;
    private readonly DeviceProperty _property;

    public DevicePropertyTimeoutDependency(DeviceProperty property, Predicate<DeviceProperty> expression)
    {
        expression.ThrowIfNull(new NullReferenceException("expression"));
        property.ThrowIfNull(new NullReferenceException("property"));

        _expression = expression;
        _property = property;

        // Subscribed for the object's lifetime, so IsHalted tracks every received value.
        _property.ValueReceived += OnPropertyValueChanged;
    }

    private void OnPropertyValueChanged(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        // Each received value replaces IsHalted with the predicate's current result.
        IsHalted = _expression!(_property);
    }
}
