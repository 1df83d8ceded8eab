/*
 * Sends the host's own NMT heartbeat to node 0 on a cyclic interval of 500. It reports Operational
 * only while the firmware device is fully enabled, and PreOperational otherwise. Sending is
 * refused while the device is neither enabled nor enabling, and incoming replies are only logged.
 */
using ELBELIA.Devices.VCG.Properties;

using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

#pragma warning disable CS0067

namespace ELBELIA.Devices.VCG.Commands
{
    public class HostHeartbeatCommand : VCGCommand
    {
        private readonly IVCGFirmwareDevice _firmwareDevice;

        public HostHeartbeatCommand(IVCGFirmwareDevice firmwareDevice, ILoggerFactory loggerFactory)
            : base(0, firmwareDevice, loggerFactory)
        {
            _firmwareDevice = firmwareDevice ?? throw new ArgumentNullException(nameof(firmwareDevice));
            ReceiverNodeId = 0;
            CyclicalSendInterval = 500;
        }

        public override bool IsHandler => false;

        public override CanData SendData
        {
            get
            {
                // Enabled and still enabling gives PreOperational, enabled and done gives
                // Operational, and not enabled gives PreOperational; the single byte goes out
                // under the host node id.
                NodeState nodeState = _firmwareDevice.IsEnabled
                    ? _firmwareDevice.IsEnabling
                        ? NodeState.PreOperational
                        : NodeState.Operational
                    : NodeState.PreOperational;
                var data = new[] { (byte)nodeState };
                return CanData.CreateNmtData(data, VCG.HostNodeId);
            }
        }

        protected override CanCommandType Type => CanCommandType.Handler;

        public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            Logger.LogWarning("{0} won't process reply, because it is not a handler.", nameof(HostHeartbeatCommand));
            return default;
        }

        protected override Task Send(bool isRetry, CanCommandType type, CanData data = null, int? timeout = default)
        {
            // We're going to only send a heartbeat when enabled.
            if (!_firmwareDevice.IsEnabling && !_firmwareDevice.IsEnabled)
            {
                Logger.LogDebug("{0} is disabled. Heartbeat will not be sent.", _firmwareDevice.Name);
                // The method is not async, so this throws straight to the caller instead of
                // returning a faulted task.
                throw new InvalidOperationException("Device is disabled. Heartbeat will not be sent.");
            }

            return base.Send(isRetry, type, data, timeout);
        }
    }
}
