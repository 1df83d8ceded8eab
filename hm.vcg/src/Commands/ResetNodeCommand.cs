/*
 * Resets one hardware module and completes once the module's NMT frames show it moving from a
 * non-operational state to an operational one. ResetViaSdo sends an SDO request carrying the hard
 * reset value to the module's reset sub-index, while ResetNodeLegacy sends a plain two-byte frame
 * instead. The command key is built from the module address, so each module gets its own reset
 * command.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


using DorneBex.Core;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class ResetNodeCommand : VCGCommand
    {
        private readonly VCGHardwareModule _module;

        public ResetNodeCommand(VCGHardwareModule module, ILoggerFactory loggerFactory) : base(VCG.GetKernelCommandKey(module.Address, (short)H2VCGCommandKeys.ResetNode), module, loggerFactory)
        {
            Timeout = 4250;
            ReceiverNodeId = 0;
            _module = module;
        }

        public override bool IsHandler => false;

        /// <summary>
        /// Builds an SDO request to the module info index and its Reset sub-index, carrying the
        /// bytes of HardResetValue and addressed to the module.
        /// </summary>
        public override CanData SendData
            => CanData.CreateSdoRequest(
                true,
                VCG.Sdo.ModuleInfoIndex,
                (byte)VCG.Sdo.ModuleInfo.Reset,
                EndianAwareBitConverter.GetBytes(HardResetValue), _module.Address);

        /// <summary>
        /// The value written to the module's reset sub-index to restart it as from power up.
        /// </summary>
        private const int HardResetValue = 0x132E;
        public NodeState? State { get; private set; }
        protected override CanCommandType Type => CanCommandType.Normal;

        public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            var data = args.Data;
            // Only non-empty NMT frames sent from this module's address are considered.
            if (data.PacketType != PacketType.Nmt) return;
            if (data.Sender != _module.Address) return;
            if (data.Data == null || data.Data.Length == 0) return;

            var state = (NodeState)data.Data[0];

            // Completion needs a state seen earlier that was non-operational, so the first frame
            // only records a state. A non-operational to operational change completes the command,
            // while operational to operational does not.
            if (State.HasValue && !State.Value.IsOperational() && state.IsOperational())
            {
                var now = DateTime.Now;
                var latency = now - data.Timestamp;
                // The timestamp is nullable, so the latency can be null and is then logged without
                // a number.
                Logger.LogDebug("Completing reset node command after receiving operation state: Latency: {0:N1} ms", latency?.TotalMilliseconds);
                await CompleteCommand(false).ConfigureAwait(false);

                State = null;
            }

            State = state;
        }

        public Task ResetNodeLegacy()
        {
            // Sends the byte 0x01 followed by the module address as a normal frame, without going
            // through SDO.
            return Send(false, CanCommandType.Normal, new CanData(0x01, _module.Address), null);
        }

        public Task ResetViaSdo()
        {
            return Send();
        }
    }
}
