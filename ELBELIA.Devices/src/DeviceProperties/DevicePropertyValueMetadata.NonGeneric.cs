namespace ELBELIA.Devices.DeviceProperties;

using System;
using System.Threading.Tasks;

/// <summary>
/// Defines metadata that can be used to customize and control the behavior/value of device properties.
/// </summary>
public class DevicePropertyValueMetadata
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    public DevicePropertyValueMetadata()
        : this(null, null, null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="queryValueAction">The query value action.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    public DevicePropertyValueMetadata(Func<Task>? queryValueAction, DevicePropertyUnits? devicePropertyUnits)
        : this(null, null, queryValueAction, devicePropertyUnits)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        DevicePropertyUnits? devicePropertyUnits)
        : this(valueValidator, null, null, devicePropertyUnits)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    /// <param name="defaultValue">The default value.</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        DevicePropertyUnits? devicePropertyUnits,
        object? defaultValue)
        : this(valueValidator, null, null, devicePropertyUnits, defaultValue)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="queryValueAction">The query value action.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        Func<Task>? queryValueAction,
        DevicePropertyUnits? devicePropertyUnits)
        : this(valueValidator, null, queryValueAction, devicePropertyUnits)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="formatter">The formatter.</param>
    /// <param name="queryValueAction">The query value action.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    public DevicePropertyValueMetadata(
        IDevicePropertyValueFormatter? formatter,
        Func<Task>? queryValueAction,
        DevicePropertyUnits? devicePropertyUnits)
        : this(null, formatter, queryValueAction, devicePropertyUnits)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="formatter">The formatter.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        IDevicePropertyValueFormatter? formatter,
        DevicePropertyUnits? devicePropertyUnits)
        : this(valueValidator, formatter, null, devicePropertyUnits)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="formatter">The formatter.</param>
    /// <param name="queryValueAction">The query value action.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        IDevicePropertyValueFormatter? formatter,
        Func<Task>? queryValueAction,
        DevicePropertyUnits? devicePropertyUnits)
        : this(valueValidator, formatter, queryValueAction, devicePropertyUnits, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="formatter">The formatter.</param>
    /// <param name="queryValueAction">The query value action.</param>
    /// <param name="devicePropertyUnits">The device property units.</param>
    /// <param name="defaultValue">The default value. This is value that will be used when the <see cref="DeviceProperty{T}" /> property value is set to null</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        IDevicePropertyValueFormatter? formatter,
        Func<Task>? queryValueAction,
        DevicePropertyUnits? devicePropertyUnits,
        object? defaultValue)
    {
        // Every other constructor funnels into this one, so any field added here must also be
        // threaded through the chained overloads or it stays null for them. All five members are
        // get-only, so the metadata cannot change after construction.
        Validator = valueValidator;
        // A null formatter is allowed; consumers must check the Formatter property before
        // formatting a value.
        Formatter = formatter;
        // The query function is stored but never invoked here; whoever owns the property decides
        // when to run it.
        QueryFunc = queryValueAction;
        // Units are optional. The single-argument constructor that takes units passes them in this
        // position despite its parameter name.
        DevicePropertyUnits = devicePropertyUnits;
        // Only the five-argument overloads set this; every other constructor leaves DefaultValue
        // null, which then means no substitute is used when the property value is set to null.
        DefaultValue = defaultValue;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="formatter">The formatter.</param>
    public DevicePropertyValueMetadata(IDevicePropertyValueFormatter? formatter)
        : this(null, formatter, null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="formatter">The formatter.</param>
    /// <param name="defaultValue">The default value.</param>
    public DevicePropertyValueMetadata(IDevicePropertyValueFormatter? formatter, object? defaultValue)
        : this(null, formatter, null, null, defaultValue)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="formatter">The formatter.</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        IDevicePropertyValueFormatter? formatter)
        : this(valueValidator, formatter, null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="formatter">The formatter.</param>
    /// <param name="queryValueAction">The query value action.</param>
    public DevicePropertyValueMetadata(IDevicePropertyValueFormatter? formatter, Func<Task>? queryValueAction)
        : this(null, formatter, queryValueAction, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="queryValueAction">The query value action.</param>
    public DevicePropertyValueMetadata(Func<Task>? queryValueAction)
        : this(null, null, queryValueAction, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="valueValidator">The value validator.</param>
    /// <param name="formatter">The formatter.</param>
    /// <param name="queryValueAction">The query value action.</param>
    public DevicePropertyValueMetadata(
        DevicePropertyValueValidator? valueValidator,
        IDevicePropertyValueFormatter? formatter,
        Func<Task>? queryValueAction)
        : this(valueValidator, formatter, queryValueAction, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueMetadata" /> class.
    /// </summary>
    /// <param name="queryValueAction">The device property units.</param>
    public DevicePropertyValueMetadata(DevicePropertyUnits queryValueAction)
        : this(null, null, null, queryValueAction)
    {
    }

    /// <summary> Gets the default value. </summary>
    public object? DefaultValue { get; }

    /// <summary> Gets the device property units, if defined. </summary>
    public DevicePropertyUnits? DevicePropertyUnits { get; }

    /// <summary> Gets the property value formatter, if any. </summary>
    public IDevicePropertyValueFormatter? Formatter { get; }

    /// <summary> Gets the query function, if any. </summary>
    public Func<Task>? QueryFunc { get; }

    /// <summary> Gets the validator used to verify that values are valid for this property. </summary>
    public DevicePropertyValueValidator? Validator { get; }
}
