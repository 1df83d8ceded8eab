using System;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

/// <summary>
/// Sets up a command that uses SDO indexes and sub-indexes to access device settings.
/// </summary>
/// <typeparam name="T2">The sub-index type, only an enum should be used to specify the type of sub-index.</typeparam>
public abstract class StandaloneSDOCommand<T2> : SDOCommand
    where T2 : struct, IConvertible
{
    /// <summary>
    /// Wraps a single SDO index; the enum T2 selects the sub-index.
    /// </summary>
    protected StandaloneSDOCommand(short sdoIndex, int commandKey, ModuleInterface module, ILoggerFactory loggerFactory)
        : base(new[] { sdoIndex }, commandKey, module, loggerFactory)
    {
        module.AddressChanged += HandleAddressChange;
    }

    public new ModuleInterface Device => (ModuleInterface)base.Device;

    public Task Read(T2 subIndex)
    {
        // Only Read checks at run time that T2 is an enum; the Write overloads convert to byte
        // without this check.
        if (!typeof(T2).IsEnum)
            throw new ArgumentException($"T2 ({typeof(T2)}) must be an enumerated type");

        PendingCommandName = $"READ {Name}({subIndex})";
        // The enum value must fit in a byte, or Convert.ChangeType throws an OverflowException.
        return Read((byte)Convert.ChangeType(subIndex, typeof(byte)));
    }

    /// <summary>
    /// Writes a value to the given sub-index.
    /// </summary>
    /// <param name="value">Value to write</param>
    /// <param name="subIndex">The sub-index</param>
    /// <typeparam name="TSetting">The ultimate type for this sub-index</typeparam>
    protected internal Task Write<TSetting>(TSetting value, T2 subIndex)
        where TSetting : struct
    {
        PendingCommandName = $"WRITE {Name}({subIndex})";
        var index = (byte)Convert.ChangeType(subIndex, typeof(byte));

        return Write(value, index);
    }

    /// <summary>
    /// Writes a value to the given sub-index.
    /// </summary>
    /// <param name="setting">The value to write</param>
    /// <param name="subIndex">The sub-index</param>
    /// <typeparam name="TSetting">The settings type</typeparam>
    protected Task Write<TSetting>(DeviceSetting<TSetting> setting, T2 subIndex)
        where TSetting : struct
    {
        // This name is replaced by the sub-index form when the delegated Write call runs.
        PendingCommandName = $"WRITE {Name}({setting.Name})";
        return Write(setting.Value, subIndex);
    }

    private void HandleAddressChange(object sender, DorneBex.Core.ValueChangedEventArgs<byte> args)
    {
        // Same delta rule as ServiceVCGCommand; a receiver of zero stays unaddressed.
        if (ReceiverNodeId != 0)
            ReceiverNodeId = (byte)(ReceiverNodeId + args.NewValue - args.OldValue);
    }
}
