using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <inheritdoc />
    /// <summary>
    ///     Command for resetting to default configuration.
    /// </summary>
    public class FactoryResetCommand : SDOCommand<IVCGModule, Sdo.CanSettings>
    {
        /// <inheritdoc />
        public FactoryResetCommand(IVCGModule module, ILoggerFactory loggerFactory)
            : base(Sdo.CanSettingsIndex, (int)H2VCGCommandKeys.FactoryReset, module, loggerFactory)
        {
            // Factory reset requires a longer wait since it's a standalone.
            Timeout = 6000;
        }

        /// <inheritdoc />
        public override CanData SendData => CanData.CreateSdoRequest(true, Sdo.CanSettingsIndex, 3,
            EndianAwareBitConverter.GetBytes(8743), ReceiverNodeId);

        /// <inheritdoc />
        protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            // Only a reply on subindex 3, the subindex the reset request writes, completes the
            // command; other replies stay unhandled.
            if (args.Data.SubIndex == 3)
            {
                args.Handled = true;

                return CompleteCommand();
            }

            return default;
        }
    }
}
