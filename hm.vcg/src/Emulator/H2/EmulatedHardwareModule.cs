/*
 * Emulates a device module's hardware-level object. It exposes identity, version and diagnostic
 * values as SDO-mapped properties, broadcasts the node state every 500 ms and a fixed status frame
 * every 1000 ms through the parent emulator, and answers one legacy command. Start moves the node
 * state from BootUp to PreOperational to Operational, and Stop moves it to Stopped. Each state
 * change goes through SetNodeState, which sends a heartbeat at once.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;
    
    using DorneBex.Core.Timers;

    public class EmulatedHardwareModule<TEmulator> : EmulatorModule<TEmulator>
        where TEmulator : Emulator
    {
        /// <summary>
        /// Keys for the cyclic events registered in the constructor; SetNodeState uses Heartbeat to
        /// fire that event out of turn.
        /// </summary>
        private enum CyclicKernelEvent
        {
            Heartbeat,
            CanStatus,
        }

        private const int HardResetMagicNumber = 0x132E; // 4910 decimal

        private const int SoftResetMagicNumber = 0x1357; // 4951 decimal

        public EmulatedHardwareModule(
            string name,
            byte address,
            TEmulator parent,
            ITimerProvider timerProvider,
            ILoggerFactory loggerFactory)
            : base(
                  name,
                  address, 
                  parent,
                  timerProvider,
                  loggerFactory)
        {
            // The minor version is read from the required firmware version in H2GrainGage, so it
            // follows that requirement whenever it changes.
            this.MajorVersion = 7;
            this.MinorVersion = (byte)H2GrainGage.FirmwareVersionRequirement.RequiredVersion.Version.Minor;
            this.PatchVersion = 0xFF;
            this.BuildType = 0x80;

            // The fourth argument is a condition, so a derived class can silence the 500 ms
            // heartbeat by setting SuppressHeartbeatBroadcast.
            this.RegisterCyclicEvent(
                CyclicKernelEvent.Heartbeat, 
                this.BroadcastHeartbeat, 
                500,
                () => !this.SuppressHeartbeatBroadcast);

            this.RegisterCyclicEvent(
                CyclicKernelEvent.CanStatus, 
                this.BroadcastCanStatus, 
                1000);

            this.SerialNumberPart1 = [' ', ' ', ' ', ' '];
            this.SerialNumberPart2 = [' ', ' ', ' ', ' '];
            
            this.NodeState = NodeState.BootUp;
        }

        [Sdo(0x3000, 0x02)]
        public byte BomRevision { get; set; }

        [Sdo(0x3002, 0x00)]
        public byte BootloaderMajorVersion { get; set; }

        [Sdo(0x3002, 0x01)]
        public byte BootloaderMinorVersion { get; set; }

        [Sdo(0x3001, 0x04)]
        public byte BuildDate { get; set; }

        [Sdo(0x3001, 0x05)]
        public byte BuildTime { get; set; }

        [Sdo(0x3001, 0x03)]
        public byte BuildType { get; set; }

        [Sdo(0x3004, 0x02)]
        public byte CrashProgramCounter { get; set; }

        [Sdo(0x3004, 0x01)]
        public byte CrashTask { get; set; }

        [Sdo(0x3004, 0x00)]
        public byte DiagnosticFlags { get; set; }

        [Sdo(0x3004, 0x03)]
        public bool DiagnosticStreamingEnabled { get; set; }

        [Sdo(0x3001, 0x00, PersistToFile = false)]
        public byte MajorVersion { get; set; }

        [Sdo(0x3001, 0x01, PersistToFile = false)]
        public byte MinorVersion { get; set; }

        /// <summary>
        /// Has no setter, so the node ID is always the module's bus address.
        /// </summary>
        [Sdo(0x3000, 0x04)]
        public byte NodeId => this.Address;

        /// <summary>
        /// Only the two reset constants have an effect; any other written value is ignored. The
        /// reset runs on a background task that is not awaited, so the write returns before the
        /// reset takes place.
        /// </summary>
        [Sdo(0x3000, 0x05)]
        public int NodeReset
        {
            set
            {
                switch (value)
                {
                    case HardResetMagicNumber:
                        Task.Run(() => this.Reset(true)).SafeFireAndForget(this.Logger);
                        break;
                    case SoftResetMagicNumber:
                        Task.Run(() => this.Reset(false)).SafeFireAndForget(this.Logger);
                        break;
                }
            }
        }

        public NodeState NodeState { get; private set; }

        [Sdo(0x3001, 0x02, PersistToFile = false)]
        public byte PatchVersion { get; set; }

        [Sdo(0x3000, 0x03)]
        public byte PcbRevision { get; set; }

        [Sdo(0x3000, 0x00)]
        public char[] SerialNumberPart1 { get; set; }

        [Sdo(0x3000, 0x01)]
        public char[] SerialNumberPart2 { get; set; }

        protected bool SuppressHeartbeatBroadcast { get; set; }

        /// <summary>
        /// An unchanged state returns a completed task and sends nothing. A new state triggers the
        /// Heartbeat event at once instead of waiting up to 500 ms for the next cycle.
        /// </summary>
        public Task SetNodeState(NodeState nodeState)
        {
            if (this.NodeState == nodeState)
            {
                return Task.CompletedTask;
            }
            this.NodeState = nodeState;

            return this.TriggerCyclicEvent(CyclicKernelEvent.Heartbeat, false);
        }

        /// <summary>
        /// Command 0x09 gets a six-byte reply carrying major version 7 and the required minor
        /// version. The reply ID sets the top bit of the command (0x09 becomes 0x89), swaps sender
        /// and receiver and keeps the sequence number. Other command IDs get no reply.
        /// </summary>
        protected override ValueTask HandleLegacyPacket(CanData data)
        {
            switch (data.CommandId)
            {
                case 0x09:
                    byte[] d1 = [0, 7, (byte)H2GrainGage.FirmwareVersionRequirement.RequiredVersion.Version.Minor, 0, 0, 1];
                    var response1 = new CanData((byte)(data.CommandId | 0x80), data.SequenceNumber, this.Address, data.Sender, d1);
                    Task.Run(() => this.Parent.Send(response1)).SafeFireAndForget(this.Logger);
                    break;

                case 0x0B:
                    byte[] d0 = [0, 7, (byte)H2GrainGage.FirmwareVersionRequirement.RequiredVersion.Version.Minor, 0, 0, 1];
                    break;
            }
            return default;
        }

        /// <summary>
        /// On the first start the state is already BootUp from the constructor, so that call sends
        /// nothing; after a Stop it sends a BootUp heartbeat before the base start.
        /// </summary>
        protected override async Task Start()
        {
            await this.SetNodeState(NodeState.BootUp);
            await base.Start();
            await this.SetNodeState(NodeState.PreOperational);
            await this.SetNodeState(NodeState.Operational);
        }
        protected override async Task Stop()
        {
            await base.Stop();
            await this.SetNodeState(NodeState.Stopped);
        }

        private async Task BroadcastCanStatus()
        {
            await this.Parent.Send(CanData.CreateTpdo4Data([0x81, 0x00, 0x00, 0x00, 0x00, 0x00], this.Address));
        }

        private async Task BroadcastHeartbeat()
        {
            // The payload is the single NodeState byte, sent as NMT data from this module's
            // address.
            await this.Parent.Send(CanData.CreateNmtData([(byte)this.NodeState], this.Address));
        }
    }
}
