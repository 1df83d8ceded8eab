/*
 * Queries a module's firmware version in up to two steps and stores the result on the module
 * through Version and InBootLoader. RetrieveVersion first sends the legacy version command.
 * ProcessReply sets major and minor from that reply, or clears the version if the device reports
 * that it is in its bootloader. For major version 7 or later outside the bootloader, a second SDO
 * read fetches a byte that becomes the third version part.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class FirmwareVersionCommand : ServiceVCGCommand
{
    public FirmwareVersionCommand(ModuleInterface module, ILoggerFactory loggerFactory)
        : base((byte)VcgCommand.FirmwareVersion, module, loggerFactory)
    {
        ReceiverNodeId = module.Address;
        Timeout = 2000;
    }

    public bool InBootLoader { get => Module.InBootLoader; set => Module.InBootLoader = value; }

    public override bool IsHandler => true;

    public override CanData SendData { get; }

    public Version? Version { get => Module.FirmwareVersion; set => Module.FirmwareVersion = value; }

    protected override CanCommandType Type => CanCommandType.Normal;

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (!IsPending)
        {
            return default;
        }

        if (args.Data.Sender != ReceiverNodeId)
        {
            return default;
        }

        // The top bit of CommandId is masked off, so an id with bit 7 set still matches the
        // version command.
        if((args.Data.CommandId & 0x7f) == (byte)VcgCommand.FirmwareVersion)
        {
            if (args.Data.Data.Length < 4)
            {
                return default;
            }
            InBootLoader = false;
            // Bytes 1 and 2 become major and minor. At least four bytes are required, but byte 0
            // and byte 3 are not read.
            Version = new Version(args.Data.Data[1], args.Data.Data[2]);
            args.Handled = true;
            return CompleteCommand();
        }
        if (args.Data.PacketType == PacketType.SdoResponse && args.Data.Index == (ushort)CAN_IndexId.Generic && args.Data.SubIndex == (byte)GenericSubIndex.FirmwareVersion && args.Data.CommandSpecifier == CanOpenSdoCommandSpecifiers.ReadResponse)
        {
            InBootLoader = false;
            // This depends on the legacy reply having set Version first. Major and minor are kept,
            // and data byte 0 becomes the third part.
            Version = new Version(Version!.Major, Version!.Minor, args.Data.Data[0]);
            args.Handled = true;
            return CompleteCommand();
        }
        if ((args.Data.CommandId & 0x7f) == (byte)VcgCommand.DeviceInBootloader)
        {
            InBootLoader = true;
            Version = null;
            args.Handled = true;
            return CompleteCommand();
        }
        
        return default;
    }

    public async Task RetrieveVersion()
    {
        await Send(false, CanCommandType.Normal, new CanData((byte)VcgCommand.FirmwareVersion, ReceiverNodeId, []));
        Logger.LogDebug("Got legacy build version for ({0}): {1}.", ReceiverNodeId, Version);
        
        if (Version?.Major >= 7 && !InBootLoader)
        {
            await Send(false, CanCommandType.Normal,
                CanData.CreateSdoRequest(false, CAN_IndexId.Generic, (byte)GenericSubIndex.FirmwareVersion, ReceiverNodeId));
        }
    }
}
