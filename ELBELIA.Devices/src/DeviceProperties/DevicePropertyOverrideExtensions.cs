/*
 * Wraps a device property in a decorator that can replace its Name, DisplayName and Value while
 * forwarding everything else to the wrapped property. The With... extension methods get a
 * decorator from GetOrCreateDecorator, set one override on it and return it for chaining.
 * Data-source properties get a subclass that also forwards IsEnabled, so the result still
 * implements IDataSourceProperty even when typed as IDeviceProperty. Blank names and prefixes
 * leave the property untouched.
 */
using System;

namespace ELBELIA.Devices.DeviceProperties;

/// <summary>
/// Extension methods for overriding device properties (mainly just Name and DisplayName)
/// </summary>
public static class DevicePropertyOverrideExtensions
{
    /// <summary>
    /// Returns the input itself when name is null, empty or whitespace, so the caller cannot count
    /// on getting a decorator back.
    /// </summary>
    public static IDeviceProperty WithName(this IDeviceProperty property, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return property;
        }

        var decorator = GetOrCreateDecorator(property);
        decorator.OverrideName = name;

        return decorator;
    }

    public static IDeviceProperty WithDisplayName(this IDeviceProperty property, string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return property;
        }

        var decorator = GetOrCreateDecorator(property);
        decorator.OverrideDisplayName = displayName;

        return decorator;
    }

    /// <summary>
    /// There is no blank check here, but a null override has the same effect as no override,
    /// because Value falls back to the wrapped value through ??.
    /// </summary>
    public static IDeviceProperty WithValue(this IDeviceProperty property, object value)
    {
        var decorator = GetOrCreateDecorator(property);
        decorator.OverrideValue = value;
        return decorator;
    }

    public static IDataSourceProperty WithName(this IDataSourceProperty property, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return property;
        }

        // The cast always holds: for an IDataSourceProperty, GetOrCreateDecorator returns either
        // the same DataSourcePropertyOverrideDecorator or a new one.
        var decorator = (DataSourcePropertyOverrideDecorator)GetOrCreateDecorator(property);
        decorator.OverrideName = name;

        return decorator;
    }

    public static IDataSourceProperty WithDisplayName(this IDataSourceProperty property, string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return property;
        }

        var decorator = (DataSourcePropertyOverrideDecorator)GetOrCreateDecorator(property);
        decorator.OverrideDisplayName = displayName;

        return decorator;
    }

    public static IDataSourceProperty WithValue(this IDataSourceProperty property, object value)
    {
        var decorator = (DataSourcePropertyOverrideDecorator)GetOrCreateDecorator(property);
        decorator.OverrideValue = value;
        return decorator;
    }

    /// <summary>
    /// Only an existing DataSourcePropertyOverrideDecorator is reused, and then the With... call
    /// changes that same object in place, which affects every holder of it. Any other input,
    /// including a plain DevicePropertyOverrideDecorator, gets a new decorator around it.
    /// </summary>
    private static DevicePropertyOverrideDecorator GetOrCreateDecorator(IDeviceProperty property)
    {
        DevicePropertyOverrideDecorator decorator;
        switch (property)
        {
            case DataSourcePropertyOverrideDecorator propertyOverrideDecorator:
                decorator = propertyOverrideDecorator;
                break;
            case IDataSourceProperty dataSourceProperty:
                decorator = new DataSourcePropertyOverrideDecorator(dataSourceProperty);
                break;
            default:
                decorator = new DevicePropertyOverrideDecorator(property);
                break;
        }

        return decorator;
    }

    public static IDeviceProperty WithNamingPrefix(this IDeviceProperty property, string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return property;
        }

        var decorator = GetOrCreateDecorator(property);
        // The prefix is added to the wrapped property's own Name and DisplayName, not to earlier
        // overrides. For example, prefix "A_" on a reused decorator that wraps "Speed" and has
        // OverrideName "Rate" gives "A_Speed".
        decorator.OverrideName = prefix + decorator.Decoratee.Name;

        decorator.OverrideDisplayName = prefix + decorator.Decoratee.DisplayName;
        return decorator;
    }
}

/// <summary>
/// Data-source variant of the override decorator. IsEnabled reads and writes go straight to the
/// wrapped property, so enabling through the decorator changes the original.
/// </summary>
internal class DataSourcePropertyOverrideDecorator : DevicePropertyOverrideDecorator, IDataSourceProperty
{
    internal DataSourcePropertyOverrideDecorator(IDataSourceProperty property)
        : base(property)
    {
        this.Decoratee = property;
    }

    /// <summary>
    /// Hides the base Decoratee with an IDataSourceProperty-typed view of the same object that was
    /// passed to the base constructor.
    /// </summary>
    public new IDataSourceProperty Decoratee { get; }

    public bool IsEnabled
    {
        get => Decoratee.IsEnabled;
        set => Decoratee.IsEnabled = value;
    }
}

[DorneBex.Core.DecoratorAttribute(typeof(IDeviceProperty))]
internal class DevicePropertyOverrideDecorator : IDeviceProperty
{
    private IDeviceProperty _decoratee;

    public string OverrideName { get; set; }
    public string OverrideDisplayName { get; set; }

    public object OverrideValue { get; set; }

    public IDeviceProperty Decoratee => _decoratee;

    /// <summary>
    /// Each override wins only when it is non-null; otherwise the wrapped property is read at call
    /// time, so later changes to it stay visible.
    /// </summary>
    public string DisplayName => OverrideDisplayName ?? _decoratee.DisplayName;

    public string Name => OverrideName ?? _decoratee.Name;

    public object Value => OverrideValue ?? _decoratee.Value;

    public DevicePropertyOverrideDecorator(IDeviceProperty decoratee)
    {
        this._decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
    }

    public bool Advanced => _decoratee.Advanced;

    public object DefaultValue => _decoratee.DefaultValue;

    public System.Collections.Generic.IReadOnlyList<IDeviceProperty> Dependencies => _decoratee.Dependencies;

    public string Description => _decoratee.Description;

    public DevicePropertyUnits DevicePropertyUnits => _decoratee.DevicePropertyUnits;

    public IDevicePropertyValueFormatter Formatter => _decoratee.Formatter;

    public DorneBex.Core.Units.UnitValue UnitValue => _decoratee.UnitValue;

    public DevicePropertyValueValidator Validator => _decoratee.Validator;

    /// <summary>
    /// Handlers are attached directly to the wrapped property, so they stay attached even after the
    /// decorator is discarded.
    /// </summary>
    public event EventHandler<ExceptionEventArgs> QueryError
    {
        add => _decoratee.QueryError += value;
        remove => _decoratee.QueryError -= value;
    }

    public bool HasDependency(string dependencyName)
    {
        return _decoratee.HasDependency(dependencyName);
    }

    public System.Threading.Tasks.Task QueryPropertyValue()
    {
        return _decoratee.QueryPropertyValue();
    }

    public void RegisterDependency(IDeviceProperty dependency)
    {
        _decoratee.RegisterDependency(dependency);
    }

    public void UnregisterDependency(string propertyName)
    {
        _decoratee.UnregisterDependency(propertyName);
    }

    public event EventHandler<DevicePropertyValueReceivedEventArgs> ValueReceived
    {
        add => _decoratee.ValueReceived += value;
        remove => _decoratee.ValueReceived -= value;
    }
}
