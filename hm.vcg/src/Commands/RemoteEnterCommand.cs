/*
 * Treats every frame whose command id, ignoring bit 7, is 0x7E as a remote enter press. When
 * collection is enabled, it requests a cycle and, on an H2GrainGage, also raises the remote enter
 * event. Each matching frame is marked handled, whether it was acted on or ignored.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class RemoteEnterCommand : H2VCGCommand<VCGDevice>
    {
        public RemoteEnterCommand(VCGDevice grainGageDevice, ILoggerFactory loggerFactory)
            : base(H2VCGCommandKeys.RemoteEnter, grainGageDevice, loggerFactory)
        {
            ReceiverNodeId = 0x00;
        }
        public override bool IsHandler => true;

        /// <summary>
        /// The command only listens, so it has no frame to send.
        /// </summary>
        public override CanData SendData => default!;

        protected override CanCommandType Type => CanCommandType.Handler;

        public const int RemoteEnterCommandId = 0x7e;
        public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            // Frames already handled are skipped, which includes raw data replies that share
            // command id 0x7E.
            if (args.Handled) return default;
            if ((args.Data.CommandId & 0x7f) != RemoteEnterCommandId) return default;

            Logger.LogInformation("Received remote enter press");
            if (H2.CollectionEnabled)
            {
                H2.RaiseCycleRequested();
                if (H2 is H2GrainGage gage)
                    gage.RaiseRemoteEnterPressed();
            }
            else
                Logger.LogInformation("Ignored remote enter press: Collection NOT Enabled");

            args.Handled = true;
            return default;

        }
    }
}
