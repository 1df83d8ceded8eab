/*
 * Core contract for a device value: its names, description, units, default, validator, formatter
 * and current value, plus a list of other properties it depends on. Callers request a fresh value
 * with QueryPropertyValue and subscribe to ValueReceived for values and QueryError for query
 * exceptions. Dependencies are registered by object but unregistered and checked by name, so a
 * caller removing one needs only its property name.
 */
using DorneBex.Core.Units;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace ELBELIA.Devices.DeviceProperties;

public interface IDeviceProperty
{
    bool Advanced { get; }
    object? DefaultValue { get; }
    IReadOnlyList<IDeviceProperty> Dependencies { get; }
    string? Description { get; }
    DevicePropertyUnits? DevicePropertyUnits { get; }
    string DisplayName { get; }
    IDevicePropertyValueFormatter Formatter { get; }
    string Name { get; }
    UnitValue UnitValue { get; }
    DevicePropertyValueValidator Validator { get; }
    object? Value { get; }
    event EventHandler<ExceptionEventArgs> QueryError;
    bool HasDependency(string dependencyName);

    Task QueryPropertyValue();

    void RegisterDependency(IDeviceProperty dependency);
    void UnregisterDependency(string propertyName);

    event EventHandler<DevicePropertyValueReceivedEventArgs>? ValueReceived;
}
