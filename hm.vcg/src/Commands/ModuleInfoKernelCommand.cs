/*
 * Reads a module's identity data over SDO and publishes each value as a device property. The
 * constructor registers one property for each ModuleInfo subindex, with a text or numeric
 * formatter and the gateway info grouping. ProcessSdoReply decodes each reply by its subindex and
 * stores the value on the matching property. It then marks the reply handled and completes the
 * command. SerialNumber joins the two serial parts.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public class ModuleInfoKernelCommand : SDOCommand<IVCGModule, ModuleInfo>
{
    /// <summary>
    /// The SDO index is ModuleInfoIndex, and the command key combines that index with the target
    /// node address.
    /// </summary>
    public ModuleInfoKernelCommand(IVCGModule module, byte address, ILoggerFactory loggerFactory) : base(
        ModuleInfoIndex, VCG.GetKernelCommandKey(address, ModuleInfoIndex), module, loggerFactory)
    {
        ReceiverNodeId = address;

        SerialNumberPart1 =
            RegisterProperty<string>(ModuleInfo.SerialNumberPart1, nameof(SerialNumberPart1),
                    Resources.ModuleInfoKernelCommand_ModuleInfoKernelCommand_Serial_Number_Part_1,
                    formatter: new TextValueFormatter())
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);
        SerialNumberPart2 =
            RegisterProperty<string>(ModuleInfo.SerialNumberPart2, nameof(SerialNumberPart2),
                    Resources.ModuleInfoKernelCommand_ModuleInfoKernelCommand_Serial_Number_Part_2,
                    formatter: new TextValueFormatter())
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);
        PCBRevision =
            RegisterProperty<int>(ModuleInfo.PcbRevision, nameof(PCBRevision),
                    Resources.ModuleInfoKernelCommand_ModuleInfoKernelCommand_PCB_Revision,
                    formatter: new NumericValueFormatter())
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);
        BOMRevision =
            RegisterProperty<int>(ModuleInfo.BomRevision, nameof(BOMRevision),
                    Resources.ModuleInfoKernelCommand_ModuleInfoKernelCommand_BOM_Revision,
                    formatter: new NumericValueFormatter())
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);
        NodeId =
            RegisterProperty<int>(ModuleInfo.NodeId, nameof(NodeId),
                    Resources.ModuleInfoKernelCommand_ModuleInfoKernelCommand_Node_Id,
                    formatter: new NumericValueFormatter())
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);
    }

    public DeviceProperty<int> BOMRevision { get; }

    public DeviceProperty<int> NodeId { get; }

    public DeviceProperty<int> PCBRevision { get; }

    /// <summary>
    /// String concatenation treats a null part as empty, so before either part arrives this gives
    /// an empty string. Trim removes whitespace only at the two ends of the joined text.
    /// </summary>
    public string? SerialNumber => (SerialNumberPart1.Value! + SerialNumberPart2.Value!).Trim();

    public DeviceProperty<string> SerialNumberPart1 { get; }

    public DeviceProperty<string> SerialNumberPart2 { get; }

    protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        switch ((ModuleInfo)args.Data.SubIndex)
        {
            case ModuleInfo.SerialNumberPart1:
                // Whitespace is trimmed before NULs, so the data "AB \0\0" is stored as "AB " and
                // keeps its trailing space.
                await SerialNumberPart1
                    .TrySetValueAsync(
                        System.Text.Encoding.UTF8.GetString(args.Data.Data).Trim().Trim('\0'))
                    .ConfigureAwait(false);
                break;
            case ModuleInfo.SerialNumberPart2:
                await SerialNumberPart2
                    .TrySetValueAsync(
                        System.Text.Encoding.UTF8.GetString(args.Data.Data).Trim().Trim('\0'))
                    .ConfigureAwait(false);
                // The serial is logged only after part 2, so the log shows the joined value, which
                // holds both parts only if part 1 arrived first.
                Logger.LogDebug("Received DSP serial {SerialNumber}", SerialNumber);
                break;
            case ModuleInfo.PcbRevision:
                // PCB revision, BOM revision and node id are each read as a 32-bit integer from
                // the start of the reply data with EndianAwareBitConverter.
                await PCBRevision
                    .TrySetValueAsync(EndianAwareBitConverter.ToInt32(args.Data.Data))
                    .ConfigureAwait(false);
                break;
            case ModuleInfo.BomRevision:
                await BOMRevision
                    .TrySetValueAsync(EndianAwareBitConverter.ToInt32(args.Data.Data))
                    .ConfigureAwait(false);
                break;
            case ModuleInfo.NodeId:
                await NodeId
                    .TrySetValueAsync(EndianAwareBitConverter.ToInt32(args.Data.Data))
                    .ConfigureAwait(false);
                break;
            // A Reset reply stores nothing, but the reply is still marked handled and the command
            // still completes.
            case ModuleInfo.Reset:
                break;
            // Any other subindex throws here, before the reply is marked handled and before the
            // command completes.
            default:
                throw new ArgumentOutOfRangeException();
        }

        args.Handled = true;

        // The command completes after every recognised reply, not only after the last subindex.
        await CompleteCommand().ConfigureAwait(false);
    }
}
