/*
 * Emulates one CAN actuator module with eight actuators. The constructor derives the node address
 * from the module number, hooks every actuator's StateChanged event and schedules a heartbeat with
 * an interval of 500. Incoming RPDO2 frames open, close or cycle the addressed actuator. Each
 * resulting state change is sent back through Parent as a TPDO4 status frame without waiting for
 * the send to finish.
 */
using DorneBex.Core;
using DorneBex.Core.Threading;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator.H2;
using DorneBex.Core.Timers;


namespace ELBELIA.Devices.VCG.Emulator.ActuatorDevice
{
    public abstract class EmulatedActuatorModule : BaseActuatorModule<Emulator>
    {
        enum CyclicEvent
        {
            Heartbeat,
        }

        protected EmulatedActuatorModule(int actuatorModuleNumber, Emulator parent, ITimerProvider timerProvider, ILoggerFactory loggerFactory) :
            base($"Actuator{actuatorModuleNumber}", (byte)(VCG.Actuator1NodeId + actuatorModuleNumber - 1), parent, 8, timerProvider, loggerFactory)
        {
            // Only the actuators in Actuators at this point get the handler.
            RegisterActuatorModuleHooks(this);
            RegisterCyclicEvent(CyclicEvent.Heartbeat, BroadcastHeartbeat, 500);

            // This creates one configuration per actuator, which matches the count of 8 given to
            // the base class and to the SDO attribute.
            ActuatorConfiguration = Enumerable.Range(0, 8).Select(i => new ActuatorConfiguration()).ToArray();
        }


        [MultiIndexSdo(0x5110, 8)]
        public ActuatorConfiguration[] ActuatorConfiguration { get; set; }

        [Sdo(0x5100, 0)]
        public bool HaltOnLimitSwitchTimeout { get; set; }


        protected override ValueTask HandleRpdo2(byte[] data)
        {
            // Shifting binds more loosely than + and -, so the module offset goes into the high
            // nibble and data[1] adds the channel. For example, module 2 with data[1] = 3 gives (2
            // << 4) + 3 = 35.
            var actId = (Address - VCG.Actuator1NodeId + 1 << 4) + data[1];

            // data[0] is the command code: 0x10 opens, 0x11 closes and 0x12 cycles. Any other code
            // throws. If no actuator has the computed id, the command is ignored.
            switch (data[0])
            {
                case 0:
                    {
                        throw new NotImplementedException();
                    }

                case 0x10:
                    {
                        Actuators.FirstOrDefault(act => actId == act.VCGActuatorId)?.Open();
                        break;
                    }

                case 0x11:
                    {
                        Actuators.FirstOrDefault(act => actId == act.VCGActuatorId)?.Close();
                        break;
                    }

                case 0x12:
                    {
                        // Bytes 2 and 3 hold a signed little-endian 16-bit count.
                        Actuators.FirstOrDefault(act => actId == act.VCGActuatorId)?.Cycle(EndianAwareBitConverter.ToInt16(data, 2, Endianness.Little));
                        break;
                    }

                default:
                    {
                        // Undefined
                        throw new NotImplementedException();
                    }
            }

            return default;
        }


        async Task BroadcastHeartbeat()
        {
            // The NMT frame carries the current NodeState as its only byte.
            await Parent.Send(CanData.CreateNmtData(new byte[] { (byte)NodeState }, Address));
        }

        CanDataBuilder BuildActuatorStatusUpdate(ActuatorController controller)
        {
            // The payload holds the channel (the low nibble of the id, the inverse of the shift in
            // HandleRpdo2), the raw state, and then 1 for Open, 2 for Close and 0 otherwise.
            return CanDataBuilder.CreateTpdo4(subindex: 1, Address)
                                 .AddByte((byte)(controller.VCGActuatorId & 0xf))
                                 .AddByte((byte)controller.State)
                                 .AddByte(controller.State switch
                                 {
                                     VCGActuatorState.Open => 1,
                                     VCGActuatorState.Close => 2,
                                     _ => 0
                                 });
        }

        void OnActuatorStateChanged(object sender, ValueChangedEventArgs<VCGActuatorState> e)
        {
            // The send runs on the thread pool and is not awaited, so the code that raised the
            // event is not blocked. The task and the Logger are passed to SafeFireAndForget. The
            // sender must be an ActuatorController, or the cast throws.
            TaskExtensions.SafeFireAndForget(Task.Run(() => Parent.Send(BuildActuatorStatusUpdate((ActuatorController)sender).Build())), Logger);
        }

        void RegisterActuatorModuleHooks(IBaseEmulatedActuatorModule module)
        {
            foreach (var c in module.Actuators)
            {
                c.StateChanged += OnActuatorStateChanged;
            }
        }
    }
}
