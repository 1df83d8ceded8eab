/*
 * Restores a module's default analog settings and moisture curve with two requests that use
 * command id 0x71. ExecuteReset first makes sure a grain gage type is known and passes it in the
 * first request, then sends the second request. ProcessReply completes or fails the pending
 * command based on the status byte of a reply.
 */
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class LegacyFactoryResetCommand : ServiceVCGCommand, IFactoryResetCommand
{
    private const byte RestoreDefaultAnalogSettingsControl = 1;
    private const byte RestoreDefaultMoistureCurveControl = 2;
    private const byte StatusSuccess = 1;

    public LegacyFactoryResetCommand(ModuleInterface module, ILoggerFactory loggerFactory) : base(18, module,
        loggerFactory)
    {
        ReceiverNodeId = module.Address;
    }

    public override bool IsHandler => true;

    public override CanData SendData { get; }

    protected override CanCommandType Type => CanCommandType.Normal;

    public async Task ExecuteReset()
    {
        // A type of 0 is treated as not yet known, so the type is fetched from the module before
        // it is sent.
        if (Module.Commands.GrainGageType.GrainGageType == 0) await Module.Commands.GrainGageType.RetrieveType();
        await Send(false, CanCommandType.Normal,
            new CanData(0x71, ReceiverNodeId, RestoreDefaultAnalogSettingsControl,
                (byte)Module.Commands.GrainGageType.GrainGageType));
        await Send(false, CanCommandType.Normal,
            new CanData(0x71, ReceiverNodeId, RestoreDefaultMoistureCurveControl));
    }

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (!IsPending) return;
        // Replies are matched only by the masked command id, so a reply to either request is
        // accepted while a command is pending.
        if ((args.Data.CommandId & 0x7F) != 0x71) return;
        if (args.Data.Data.Length < 1) return;
        var status = args.Data.Data[0];
        if (status != StatusSuccess)
        {
            await FailCommand(new Exception($"Restore defaults command returned error {status}."));
            return;
        }

        args.Handled = true;
        await CompleteCommand();
    }
}
