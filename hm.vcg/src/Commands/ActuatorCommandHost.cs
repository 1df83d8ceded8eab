/*
 * Hosts the per-actuator command objects of a VCG device and exposes them as a sorted, read-only
 * list of actuators, as an actuator provider, and as script variables. The constructor either
 * builds one ActuatorCommands per SDO index and registers each with the registry, or adopts a
 * supplied set, then sorts them by Order. When the device raises Enabled, every command is
 * reinitialized for the current grain gage type and the script variables are reloaded. Module
 * status reports update each command's connection flag. The exposed list is then rebuilt from
 * connected commands only, so GateActuators, Actuators, Count and enumeration shrink and grow with
 * connectivity.
 */
using System.Collections;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;

namespace ELBELIA.Devices.VCG.Commands
{
    public class ActuatorCommandHost : H2VCGCommand<IVCGDevice>, IReadOnlyList<IVCGActuator>, IActuatorProvider
    {
        /// <summary>
        /// The SDO range is inclusive, giving 0x5125 - 0x5110 + 1 = 22 actuator commands when none
        /// are supplied.
        /// </summary>
        private const short FirstActuatorSdoIndex = 0x5110;
        private const short LastActuatorSdoIndex = 0x5125;
        /// <summary>
        /// Node IDs 0x40 through 0x4F (16 addresses) are the only senders ProcessReply treats as
        /// actuator modules.
        /// </summary>
        private const byte FirstActuatorNodeId = 0x40;
        private const byte LastActuatorNodeId = 0x4F;

        /// <summary>
        /// Holds every command in creation order regardless of connection. Lookups by number or
        /// role search this list, while after a status update the exposed list holds only the
        /// sorted, connected subset.
        /// </summary>
        protected readonly List<ActuatorCommands> _commands = new();
        /// <summary>
        /// Replaced wholesale rather than mutated, so a reader holding an earlier snapshot keeps a
        /// consistent set.
        /// </summary>
        private ImmutableList<IGateActuator> _gateActuators = ImmutableList<IGateActuator>.Empty;

        public ActuatorCommandHost(VcgDeviceCommands registry, byte gatewayNodeId, ILoggerFactory loggerFactory, IReadOnlyList<ActuatorCommands> actuatorCommands = null) :
            base(H2VCGCommandKeys.ActuatorModules, registry.Parent, loggerFactory)
        {
            ReceiverNodeId = 0;

            var actuators = new List<IGateActuator>();
            if (actuatorCommands is null)
            {
                for (short sdoIndex = FirstActuatorSdoIndex; sdoIndex <= LastActuatorSdoIndex; sdoIndex++)
                {
                    var command = new ActuatorCommands(sdoIndex, H2, gatewayNodeId, loggerFactory);
                    _commands.Add(command);

                    // The exposed list takes what the registry returns for each command, while
                    // _commands keeps the command itself.
                    actuators.Add(registry.RegisterCommand(command));
                }
            }
            else
            {
                // Supplied commands are used as given and are not registered with the registry.
                _commands.AddRange(actuatorCommands);
                actuators.AddRange(actuatorCommands);
            }

            // Sorting before both snapshots are built keeps GateActuators and Actuators in the
            // same Order.
            Sort(actuators);
            _gateActuators = actuators.ToImmutableList<IGateActuator>();

            Actuators = actuators.Cast<IActuator>().ToList();

            // Subscribed for the host's lifetime; Dispose removes this handler.
            H2.Enabled += WhenDeviceIsEnabled;
        }

        public IReadOnlyCollection<ActuatorCommands> Commands => _commands;
        public IReadOnlyList<IGateActuator> GateActuators => _gateActuators;

        public override bool IsHandler => true;

        public ActuatorCommands this[ActuatorRole role] => Get(role);

        public override CanData SendData => throw new InvalidOperationException();
        internal protected IDeviceScriptRunner ScriptRunner => H2.ScriptRunner;

        protected override CanCommandType Type => CanCommandType.Normal;

        public IList<IActuator> Actuators { get; private set; }

        public IEnumerator<IVCGActuator> GetEnumerator()
        {
            // Enumeration uses the same GateActuators snapshot as Count and the indexer, so all
            // three agree on set and order.
            return GateActuators.Cast<IVCGActuator>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count => GateActuators.Count;
        /// <summary>
        /// The cast requires every gate actuator to also implement IVCGActuator; bounds are those
        /// of the current snapshot.
        /// </summary>
        public IVCGActuator this[int index] => (IVCGActuator)GateActuators[index];

        protected static void Sort(List<IGateActuator> actuators)
        {
            // Each element is cast to ActuatorCommands to read Order, so the list may only hold
            // ActuatorCommands; a null list is ignored.
            actuators?.Sort(new Comparison<IGateActuator>((a, b) => ((ActuatorCommands)a).Order.CompareTo(((ActuatorCommands)b).Order)));
        }

        public void Dispose()
        {
            H2.Enabled -= WhenDeviceIsEnabled;
        }

        /// <summary>
        /// Returns the first command with that number in creation order, or null when none matches.
        /// </summary>
        public ActuatorCommands Get(int absoluteActuatorNumber)
        {
            return _commands.FirstOrDefault(a => a.AbsoluteActuatorNumber == absoluteActuatorNumber);
        }

        /// <summary>
        /// When two commands share a role the first in creation order wins; null means no command
        /// has the role.
        /// </summary>
        public ActuatorCommands Get(ActuatorRole role)
        {
            return _commands.FirstOrDefault(a => a.Role == role);
        }

        public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            if (args.Handled)
                return;

            // Replies from outside the actuator node range, from a device that is not a VCGDevice,
            // or that are not NMT packets are left for other handlers.
            if (args.Data.Sender < FirstActuatorNodeId || args.Data.Sender > LastActuatorNodeId)
                return;

            if (H2 is not VCGDevice device)
                return;

            if (args.Data.PacketType != PacketType.Nmt)
                return;

            // Claimed before the module lookup, so a matching NMT message is consumed even when
            // its module is already known.
            args.Handled = true;

            var module = device.ActuatorModules?.FirstOrDefault(a => a.Address == args.Data.Sender);
            if (module is null)
            {
                // An NMT message from an unknown address is reported as a newly present module,
                // numbered from the sender's low nibble plus one, with an unknown previous status.
                await device.InvalidateConnectedModules(new List<ActuatorModuleStatus> { new(args.Data.Sender.GetLowNibble() + 1, args.Data.Sender, ModuleStatus.Present, ModuleStatus.Unknown) });
            }
        }


        /// <summary>
        /// Commands are initialized first so their names are current before script variables keyed
        /// on those names are added; settings listeners are notified last.
        /// </summary>
        protected internal virtual async Task InvalidateActuatorNames()
        {
            foreach (var command in _commands)
            {
                await command.Initialize(H2.GrainGageType);
            }

            LoadActuatorScriptVariables();

            await H2.NotifySettingsChanged();

            if (GateActuators is List<IGateActuator> gateActs)
                Sort(gateActs);
        }


        protected internal async Task InvalidateConnectedModules(IReadOnlyCollection<ActuatorModuleStatus> actuatorModules)
        {
            var moved = false;
            ActuatorModuleStatus movedStatus = null;
            foreach (var actuator in _commands)
            {
                // Commands on a module absent from the report keep their connection state and are
                // not invalidated.
                var status = actuatorModules.FirstOrDefault(m => m.ModuleNumber == actuator.ModuleNumber);
                if (status is null)
                    continue;

                // Present counts as connected, so a module newly reported by ProcessReply connects
                // its actuators.
                var connected = status.Status is ModuleStatus.Connected or ModuleStatus.Present;
                if (connected != actuator.IsConnected)
                {
                    moved = true;
                    // When several modules change, a timed-out one is kept; otherwise only the
                    // last one is logged or reported.
                    if (movedStatus is null || !(movedStatus.PreviousStatus is ModuleStatus.Connected && movedStatus.Status is ModuleStatus.Timedout))
                        movedStatus = status;
                }

                // Called for every reported command, even when its state did not change.
                await actuator.InvalidateConnected(connected);
            }
            if (moved && movedStatus is not null)
            {
                if (movedStatus.PreviousStatus is ModuleStatus.Connected && movedStatus.Status is ModuleStatus.Timedout)
                {
                    // A connected-to-timed-out transition also disables the whole device when H2
                    // is a Device, not just this actuator.
                    Logger.LogWarning("Actuator {0:X2} has timed out and must be disconnected. This may have been due to power instability.", movedStatus.Address);

                    if (this.H2 is Device device)
                    {
                        var reason = string.Format(ELBELIA.Devices.Properties.Resource.UnexpectedModuleResetFormat, $"{this.H2.Name} (Actuator {movedStatus.Address:X2})");
                        var e = new DisabledEventArgs(device, reason, true, false);
                        await device.RaiseDeviceDisabled(e);
                    }
                }
                else if (movedStatus.PreviousStatus is ModuleStatus.Timedout && movedStatus.Status is ModuleStatus.Connected)
                {
                    Logger.LogWarning("Actuator {0:X2} has re-connected after being timed out", movedStatus.Address);
                }
                else
                {
                    Logger.LogInformation("Actuator {0:X2} connection status changed when module status changed from {1} to {2}", movedStatus.Address, movedStatus.PreviousStatus, movedStatus.Status);
                }
            }

            // Rebuilt after every report so the exposed list matches the new connection flags.
            InvalidateConnectedActuators();
        }

        protected virtual void LoadActuatorScriptVariables()
        {
            // Only actuators in the current snapshot get variables, and unnamed ones are skipped.
            foreach (var act in GateActuators)
            {
                if (act.Name != null)
                {
                    // Five aliases per actuator: for absolute number 17 on module 1, relative
                    // number 1, named "Main Gate", they are act17, act1_1, Main Gate, main gate
                    // and main.
                    ScriptRunner.AddVariable(new ScriptVariable($"act{act.AbsoluteActuatorNumber}", act));
                    ScriptRunner.AddVariable(new ScriptVariable($"act{act.ModuleNumber}_{act.RelativeModuleActuatorNumber}", act));
                    ScriptRunner.AddVariable(new ScriptVariable(act.Name, act));
                    ScriptRunner.AddVariable(new ScriptVariable(act.Name.ToLowerInvariant(), act));
                    ScriptRunner.AddVariable(new ScriptVariable(act.Name.ToLowerInvariant().Replace("gate", string.Empty).Trim(), act));
                }
            }
        }

        internal void InvalidateConnectedActuators()
        {
            // Connected commands only; a disconnected command stays in _commands and remains
            // reachable through Get.
            var actuators = _commands.Where(a => a.IsConnected).Cast<IGateActuator>().ToList();
            Sort(actuators);

            _gateActuators = actuators.ToImmutableList<IGateActuator>();
            Actuators = actuators.Cast<IActuator>().ToList();
        }

        /// <summary>
        /// An event handler must return void, so the reinitialization is handed to e.HandleAsync
        /// instead of being returned to the raiser.
        /// </summary>
        private async void WhenDeviceIsEnabled(object sender, EnabledEventArgs e)
        {
            await e.HandleAsync(async () =>
            {
                await InvalidateActuatorNames();
            });
        }
    }
}
