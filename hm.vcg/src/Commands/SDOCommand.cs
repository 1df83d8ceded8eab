/*
 * Typed base for SDO commands on one object index, where T is the owning module and T2 is an enum
 * whose values are the sub-indices. Each read or write records a readable pending name, then
 * converts the enum value to a byte sub-index before calling the untyped base operations. The
 * registration helpers build device properties and settings whose query reads their sub-index and
 * whose store writes it back. They then add these to PropertyContainer.
 */
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public abstract class SDOCommand<T, T2> : SDOCommand where T : IVCGModule where T2 : struct, IConvertible
{
    /// <summary>
    /// The single SDO index is wrapped in a one-element array for the base constructor.
    /// </summary>
    protected SDOCommand(short sdoIndex, int commandKey, T grainGageDevice, ILoggerFactory loggerFactory) : base(new[]{ sdoIndex }, commandKey, grainGageDevice, loggerFactory)
    {
    }

    #region Properties

    /// <summary>
    /// Hides the base Device with a typed view; the cast holds because the constructor only accepts
    /// a T.
    /// </summary>
    public new T Device => (T) base.Device;
    /// <summary>
    /// Virtual so a derived command can register its properties somewhere other than the module
    /// itself.
    /// </summary>
    protected virtual IComponentContainer PropertyContainer => this.Device;

    #endregion
    #region Public methods

    public Task Read(T2 subIndex)
    {
        // The generic constraint cannot require an enum, so this is checked at run time.
        // Convert.ChangeType then takes the enum's underlying value: sub-index 3 becomes byte 3,
        // and a value outside 0..255 throws OverflowException.
        if (!typeof(T2).IsEnum) throw new ArgumentException($"T2 ({typeof(T2)}) must be an enumerated type");
        PendingCommandName = $"READ {Name}({subIndex})";
        return Read((byte)Convert.ChangeType(subIndex, typeof(byte)));
    }

    /// <summary>
    /// Performs exactly the same steps as Read.
    /// </summary>
    public Task ReadAsync(T2 subIndex)
    {
        if (!typeof(T2).IsEnum) throw new ArgumentException($"T2 ({typeof(T2)}) must be an enumerated type");
        PendingCommandName = $"READ {Name}({subIndex})";
        return Read((byte)Convert.ChangeType(subIndex, typeof(byte)));
    }

    public DeviceSetting<TSetting> RegisterSetting<TSetting>(T2 subIndex, string name, DevicePropertyGrouping propertyGroup,
        DevicePropertyMetadata? metaData, DevicePropertyValueMetadata valueMetaData, Func<TSetting, byte[]>? toNativeValue = default)
            where TSetting : struct
    {
        // A null metaData falls back to the name as display name and to non-advanced. A null
        // valueMetaData leaves validator, formatter and units null and uses default(TSetting).
        var setting = RegisterSetting(subIndex, name, metaData?.DisplayName ?? name, metaData?.Description, propertyGroup,
            toNativeValue, metaData?.Advanced ?? default,
            valueMetaData?.Validator,
            valueMetaData?.Formatter,
            valueMetaData?.DevicePropertyUnits,
            (TSetting)(valueMetaData?.DefaultValue ?? default(TSetting)));

        // A supplied query replaces the sub-index read set up by the inner RegisterSetting.
        if (valueMetaData?.QueryFunc != null)
            setting.QueryFunc = valueMetaData.QueryFunc;

        return setting;
    }

    protected internal Task Write<TSetting>(TSetting value, T2 subIndex) where TSetting : struct
    {
        PendingCommandName = $"WRITE {Name}({subIndex})";
        var index = (byte) Convert.ChangeType(subIndex, typeof(byte));
        return Write(value, index);
    }

    #endregion
    #region Non-public methods

    protected DeviceProperty<TProperty>? RegisterProperty<TProperty>(T2 subIndex, string name, string? displayName = default,
        string? description = default, Func<Task>? queryFunc = default, bool advanced = false, DevicePropertyValueValidator? validator = default,
        IDevicePropertyValueFormatter? formatter = default, DevicePropertyUnits? units = default, TProperty defaultValue = default)
    {
        displayName ??= name;
   
        // The default query reads this property's own sub-index.
        queryFunc ??= () => Read(subIndex);
        var result = new DeviceProperty<TProperty>(name, displayName, description, advanced, queryFunc, validator, formatter, units, defaultValue);
        return PropertyContainer.RegisterProperty(result);
    }

    protected DeviceSetting<TSetting>? RegisterSetting<TSetting>(T2 subIndex, string name, string? displayName, string? description,
        DevicePropertyGrouping propertyGroup, Func<TSetting, byte[]>? toNativeValue = default, bool advanced = false,
        DevicePropertyValueValidator? validator = default, IDevicePropertyValueFormatter? formatter = default,
        DevicePropertyUnits? units = default, TSetting defaultValue = default)
            where TSetting : struct
    {
        // The store function is attached after construction because its lambda must capture the
        // setting instance to read its current Value at store time.
        var setting = new DeviceSetting<TSetting>(name, displayName, description, propertyGroup, () => Read(subIndex), null, advanced, 
            validator, formatter, units, defaultValue);

        // With a converter, the raw bytes it produces are written. Without one, the typed value
        // goes through the Write overload that takes the setting.
        if (toNativeValue != default)
            setting.SetStoreFunction(() => Write((byte)Convert.ChangeType(subIndex, typeof(byte)), toNativeValue(setting.Value)));
        else
            setting.SetStoreFunction(() => Write(setting, subIndex));
        
        return PropertyContainer.RegisterProperty(setting);
    }

    protected DeviceSetting<TSetting>? RegisterSetting<TSetting, TNative>(T2 subIndex, string name, string? displayName, string? description,
        DevicePropertyGrouping propertyGroup, bool advanced = false,
        DevicePropertyValueValidator? validator = default, IDevicePropertyValueFormatter? formatter = default,
        DevicePropertyUnits? units = default, TSetting defaultValue = default)
        where TSetting : struct
        where TNative : struct, IConvertible, IComparable
    {
        var setting = new DeviceSetting<TSetting>(name, displayName, description, propertyGroup, () => Read(subIndex), null, advanced,
            validator, formatter, units, defaultValue);

        setting.SetStoreFunction(() =>
        {
            // Converts the setting's value to the native wire type at store time, so a double 12.7
            // stored as short becomes 13. A value out of the native range throws
            // OverflowException.
            var native = (TNative)Convert.ChangeType(setting.Value, typeof(TNative));
            return Write(native, subIndex);
        });

        return PropertyContainer.RegisterProperty(setting);
    }

    /// <summary>
    /// Store path used when no converter is given; it writes the setting's current Value to the
    /// sub-index.
    /// </summary>
    protected Task Write<TSetting>(DeviceSetting<TSetting> setting, T2 subIndex) where TSetting : struct
    {
        PendingCommandName = $"WRITE {Name}({setting.Name})";
        return Write(setting.Value, subIndex);
    }

    #endregion
}
