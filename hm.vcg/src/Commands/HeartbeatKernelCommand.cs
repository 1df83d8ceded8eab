/*
 * Tracks the heartbeat of one hardware module by listening only, never sending. It takes NMT
 * frames whose sender is the module's address and turns the first payload byte into NodeState.
 * Each matching frame stamps LastHeartBeat and marks the event handled, even when the state byte
 * is missing or unknown. BootWasMonitored is latched by BootUp or PreOperational frames and is
 * cleared only through Reset.
 */
using DotNext;
using ELBELIA.Devices.VCG.Properties;

using DorneBex.Core;

using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG.Commands
{
    public class HeartbeatKernelCommand : VCGCommand
    {
        public HeartbeatKernelCommand(IVCGHardwareModule module, ILoggerFactory loggerFactory)
            : base(VCG.GetKernelCommandKey(module.Address, 0), module, loggerFactory)
        {
            // Module must be set before ReceiverNodeId, because Address reads Module.Address;
            // swapping these lines would dereference a null Module.
            Module = module;
            ReceiverNodeId = Address;
            NodeState = NodeState.Unknown;
        }

        public byte Address => Module.Address;

        public bool BootWasMonitored { get; protected set; }

        public override bool IsHandler => true;

        public virtual DateTime LastHeartBeat { get; private set; }

        public bool SuppressHeartbeatTimeout { get; set; }

        public IVCGHardwareModule Module { get; }

        public virtual NodeState NodeState { get; private set; }

        /// <summary>
        /// There is nothing to send, so reading SendData always throws and this command can only
        /// act as a reply handler.
        /// </summary>
        public override CanData SendData => throw new InvalidOperationException();

        protected override CanCommandType Type => CanCommandType.Handler;

        public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            // Frames of another type or from another node return without setting Handled, so they
            // stay available to other handlers.
            if (args.Data.PacketType != PacketType.Nmt || args.Data.Sender != Address)
            {
                return;
            }

            // Stamped in local time before the payload is checked, so an empty heartbeat still
            // counts as a sign of life.
            LastHeartBeat = DateTime.Now;

            var oldNodeState = NodeState;

            var data = args.Data;
            var payload = args.Data.Data;
            if (payload is { Length: > 0 })
            {
                // Only the first byte is used; any value that is not one of the four named states
                // takes the default branch and resets NodeState to Unknown.
                var newState = (NodeState)payload[0];
                if (newState != oldNodeState)
                {
                    Logger.LogInformation("Node {Sender:X2} state changed to {State}", data.Sender, newState);
                }

                switch (newState)
                {
                    case NodeState.BootUp:
                    {
                        // The extra message is skipped for the first frame after construction,
                        // when the state is still Unknown.
                        if (NodeState != NodeState.Unknown)
                        {
                            Logger.LogInformation("{VcgCommand}({Address:X2}) heartbeat indicates boot up state",Name,Address);
                        }

                        NodeState = NodeState.BootUp;
                        BootWasMonitored = true;
                        break;
                    }
                    case NodeState.Stopped:
                    {
                        NodeState = NodeState.Stopped;

                        break;
                    }
                    case NodeState.Operational:
                    {
                        if (NodeState != NodeState.Operational)
                        {
                            Logger.LogInformation("{Name} heartbeat indicates operational state. Previously: {NodeState}", Name, NodeState);
                        }

                        NodeState = NodeState.Operational;

                        break;
                    }
                    case NodeState.PreOperational:
                    {
                        NodeState = NodeState.PreOperational;
                        {
                            BootWasMonitored = true;
                        }
                        break;
                    }
                    default:
                    {
                        Logger.LogWarning("Unknown module node state received: {Data}", payload[0]);
                        NodeState = NodeState.Unknown;
                        break;
                    }
                }
            }
            else
            {
                Logger.LogWarning("Module node state was not specified in the heart beat response");
                NodeState = NodeState.Unknown;
            }

            args.Handled = true;
        }

        public override void Reset()
        {
            base.Reset();
            BootWasMonitored = false;
        }
    }
}
