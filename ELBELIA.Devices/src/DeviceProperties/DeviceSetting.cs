namespace ELBELIA.Devices.DeviceProperties;
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ELBELIA.Devices;

/// <summary> Defines a setting as a type of device property. A setting is a value that is stored on a device. </summary>
/// <typeparam name="T">The data type of the setting value.</typeparam>
public class DeviceSetting<T> : DeviceProperty<T>, IDevicePropertySetting
{
    /// <summary> Initializes a new instance of the <see cref="DeviceSetting{T}"/> class. </summary>
    /// <remarks> Without a validator the default validator of <typeparamref name="T"/> is used; a default value other than
    /// the default of <typeparamref name="T"/> becomes the default and the current value. </remarks>
    public DeviceSetting(
        string name,
        string? displayName,
        string? description,
        DevicePropertyGrouping? propertyGroup,
        Func<Task>? queryFunc,
        Func<Task>? storeFunc,
        bool advanced = false,
        DevicePropertyValueValidator? validator = null,
        IDevicePropertyValueFormatter? formatter = null,
        DevicePropertyUnits? units = null,
        T defaultValue = default)
        : base(name, displayName ?? name, queryFunc, validator ??= new DefaultPropertyValueValidator(typeof(T)), formatter ?? ComponentContainer.GetFormatter(validator), units)
    {
        Description = description;
        PropertyGroup = propertyGroup;
        StoreFunc = storeFunc;
        Advanced = advanced;

        if (defaultValue is not null && !defaultValue.Equals(default(T)))
        {
            SetDefault(defaultValue);
            SetValue(defaultValue);
        }
    }

    /// <summary> Gets the function invoked to store the setting value to the device. </summary>
    protected Func<Task>? StoreFunc { get; private set; }

    /// <summary> Gets the property group. </summary>
    public DevicePropertyGrouping? PropertyGroup { get; }

    /// <summary> Either returns or sets whether or not the setting is stored. </summary>
    public bool IsStored { get; set; }

    /// <summary>
    /// The explicit interface member exposes the untyped raw value without adding a public member
    /// to DeviceSetting.
    /// </summary>
    object? IDevicePropertySetting.RawValue => this.RawValue;

    /// <summary> Stores the property value. </summary>
    /// <remarks> This method should only be used when working directly with properties. </remarks>
    public async Task StorePropertyValue()
    {
        // don't store if there isn't a function to do so
        if (this.StoreFunc is null)
        {
            // With no store function there is nothing to send, so the setting counts as stored at
            // once.
            this.IsStored = true;
            return;
        }

        // IsStored is set only after the store completes; if StoreFunc throws, the flag keeps its
        // previous value.
        await this.StoreFunc();
        this.IsStored = true;
    }

    /// <summary> Sets the value asynchronously. </summary>
    /// <param name="value"> The value which was received from the device. </param>
    /// <param name="diagnostic"> If the value was diagnostic in nature, true. </param>
    /// <remarks> This method should only be used when working directly with properties. </remarks>
    /// <returns> A ValueTask representing the asynchronous work. </returns>
    public override ValueTask SetValueAsync(object? value, bool diagnostic)
    {
        // Equals is the static object.Equals, so null-to-null counts as equal and does not clear
        // IsStored. Only a real change marks the setting unsaved.
        if (!Equals(value, this.Value))
        {
            // The flag is cleared before the base call, so handlers raised from the base already
            // see the setting as unsaved.
            this.IsStored = false;
        }
        return base.SetValueAsync(value, diagnostic);
    }

    /// <summary> Sets the value. </summary>
    /// <param name="value"> The value that was received from the device. </param>
    /// <param name="diagnostic"> If the value was diagnostic in nature, true. </param>
    /// <remarks> This method should only be used when working directly with properties. </remarks>
    public override void SetValue(object? value, bool diagnostic)
    {
        // This mirrors the rule in SetValueAsync; the two overloads must keep the same comparison
        // or the flag will drift between the sync and async paths.
        if (!Equals(value, this.Value))
        {
            this.IsStored = false;
        }
        base.SetValue(value, diagnostic);
    }

    /// <summary> Sets the store function for this <see cref="DeviceSetting{T}"/> instance. </summary>
    /// <param name="storeFunc">The function invoked to store the setting value to the device.</param>
    /// <returns> The <see cref="DeviceSetting{T}" />. </returns>
    /// <remarks> This method is part of the fluent initialization API. </remarks>
    [UsedImplicitly]
    protected internal DeviceSetting<T> SetStoreFunction(Func<Task> storeFunc)
    {
        // Calling this again replaces the previous function; only the last one assigned is used.
        this.StoreFunc = storeFunc;
        return this;
    }

    /// <summary> Called when the device property has been assigned to its container. </summary>
    /// <param name="owner">The container to which this property was assigned.</param>
    protected override void OnContainerSet(ComponentContainer? owner)
    {
        base.OnContainerSet(owner);

        // This check runs after base.OnContainerSet, so the base work is already done when the
        // exception is thrown. Both store and query functions must be assigned through the fluent
        // API before the setting is added to a container.
        if (this.StoreFunc is null || this.QueryFunc is null)
        {
            throw new InvalidOperationException("Device settings must have store/query functions by the time the container is set");
        }

        if (this.PropertyGroup is not null)
        {
            // Group registration happens only after the function check has passed, so a setting
            // missing its functions is never grouped.
            this.AsSetting(this.PropertyGroup);
        }
    }
}
