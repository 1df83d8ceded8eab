/*
 * Base for receive-only TPDO handler commands: each is a handler of normal type with nothing to
 * send, listens to the given sender node, and must implement Dispose.
 */
using Microsoft.Extensions.Logging;
using System;

namespace ELBELIA.Devices.VCG.Commands
{
    public abstract class TpdoCommand : VCGCommand, IDisposable
    {
        protected TpdoCommand(int commandKey, IVCGCommunication vcgCommunication, byte senderNodeId, ILoggerFactory loggerFactory) : base(commandKey, vcgCommunication, loggerFactory)
        {
            ReceiverNodeId = senderNodeId;
        }

        public override bool IsHandler => true;

        public override CanData? SendData => null;

        protected override CanCommandType Type => CanCommandType.Normal;

        public abstract void Dispose();
    }
}
