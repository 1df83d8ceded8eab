/*
 * Represents one actuator of a VCG device, addressed by a single SDO index and reached through the
 * gateway node. Its settings are re-registered according to the device's grain gage type, and
 * which settings count as advanced depends on that type and the actuator's absolute number. Role
 * changes are checked against the firmware actuator mapping. A firmware assignment overrides the
 * requested role, and a role already held by another actuator is refused. Initialization reapplies
 * the current role and then rebuilds settings, and a grain gage type change re-evaluates the
 * connection from the device's enabled state.
 */
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.DeviceProperties;

namespace ELBELIA.Devices.VCG.Commands
{
    public class ActuatorCommands : ActuatorCommandsBase<IVCGDevice>, IGrainGageTypeMonitor
    {
        /// <summary>
        /// The same SDO index is passed to both base parameters.
        /// </summary>
        public ActuatorCommands(short sdoIndex, IVCGDevice grainGageDevice, byte gatewayNodeId, ILoggerFactory loggerFactory) :
            base(sdoIndex, sdoIndex, grainGageDevice, gatewayNodeId, loggerFactory)
        {
            SdoReceiverNodeId = gatewayNodeId;

            // The state property's timeout applies only while the device reports this exact
            // instance as the halted actuator.
            AddTimeoutDependency(_stateProperty, (VCGActuatorState _) => Device.VcgCommands.H2StateInfo.HaltedActuator is ActuatorCommands && Equals(Device.VcgCommands.H2StateInfo.HaltedActuator, this));
        }

        protected override byte SdoReceiverNodeId { get; }

        /// <summary>
        /// Treats the actuator as connected whenever the device is enabled, independent of module
        /// reports.
        /// </summary>
        public async void OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e)
        {
            await e.HandleAsync(async () =>
            {
                await InvalidateConnected(Device.IsEnabled);
            });
        }

        public override Task Initialize()
        {
            return Initialize(Device.GrainGageType);
        }

        /// <summary>
        /// Completes synchronously; per ChangeActuatorRole the resulting role may differ from the
        /// argument or stay unchanged.
        /// </summary>
        public override Task SetRole(ActuatorRole role)
        {
            ChangeActuatorRole(role);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The role is reapplied before settings are rebuilt, so settings reflect a
        /// firmware-corrected role.
        /// </summary>
        protected internal async Task Initialize(GrainGageType grainGageType)
        {
            await OverrideActuatorSettings(grainGageType);
            InvalidateSettings(grainGageType);
        }

        protected override Task InvalidateSettings()
        {
            InvalidateSettings(Device.GrainGageType);
            return Task.CompletedTask;
        }

        protected void InvalidateSettings(GrainGageType grainGageType)
        {
            // Settings are always removed first, so an early return leaves the actuator with no
            // registered settings.
            UnregisterSettings();

            // With the default IsNonEssentialRole, any disconnected actuator on an enabled device
            // stays unregistered, while a disabled device re-registers all of them.
            if (!IsConnected && Device.IsEnabled && IsNonEssentialRole())
                return;

            // The flag passed is true only for the Generic type.
            ReregisterSettings(grainGageType == GrainGageType.Generic);

            // On a Classic gage, only module 0 actuators with relative number below 5 refresh
            // their supported actuator types.
            if (ActuatorTypeProperty?.Formatter is ActuatorTypePickList formatter && grainGageType == GrainGageType.Classic && RelativeModuleActuatorNumber < 5 && ModuleNumber == 0)
                formatter.InvalidateSupportedTypes(true);
        }

        protected virtual bool IsNonEssentialRole()
        {
            return true;
        }
        /// <summary>
        /// Single and Twin share the 17–20 range here and Triple adds actuator 36; types not
        /// listed, and numbers outside the listed ranges, are not advanced.
        /// </summary>
        protected override bool OpenStateIsAdvanced()
        {
            switch (Device.GrainGageType)
            {
                case GrainGageType.Classic:
                    if (AbsoluteActuatorNumber >= 1 && AbsoluteActuatorNumber <= 3)
                        return true;
                    break;
                case GrainGageType.ELWS:
                    if (AbsoluteActuatorNumber == 1)
                        return true;
                    break;
                case GrainGageType.Stationary:
                    if (AbsoluteActuatorNumber == 2)
                        return true;
                    break;
                case GrainGageType.Single:
                case GrainGageType.Twin:
                    if (AbsoluteActuatorNumber is >= 17 and <= 20)
                        return true;
                    break;
                case GrainGageType.Triple:
                    if (AbsoluteActuatorNumber is (>= 17 and <= 20) or 36)
                        return true;
                    break;
                default:
                    return false;
            }
            return false;
        }

        protected override Task OverrideActuatorSettings()
        {
            return OverrideActuatorSettings(Device.GrainGageType);
        }

        /// <summary>
        /// The type argument is unused here; reapplying the current Role lets the firmware mapping
        /// correct it.
        /// </summary>
        protected virtual Task OverrideActuatorSettings(GrainGageType grainGageType)
        {
            return SetRole(Role);
        }

        /// <summary>
        /// Matches OpenStateIsAdvanced except that Twin adds 33–34 and Triple uses 33–36 instead of
        /// only 36.
        /// </summary>
        protected override bool TransitionSettingsIsAdvanced()
        {
            switch (Device.GrainGageType)
            {
                case GrainGageType.Classic:
                    if (AbsoluteActuatorNumber >= 1 && AbsoluteActuatorNumber <= 3)
                        return true;
                    break;
                case GrainGageType.ELWS:
                    if (AbsoluteActuatorNumber == 1)
                        return true;
                    break;
                case GrainGageType.Stationary:
                    if (AbsoluteActuatorNumber == 2)
                        return true;
                    break;
                case GrainGageType.Single:
                    if (AbsoluteActuatorNumber is >= 17 and <= 20)
                        return true;
                    break;
                case GrainGageType.Twin:
                    if (AbsoluteActuatorNumber is (>= 17 and <= 20) or (>= 33 and <= 34))
                        return true;
                    break;
                case GrainGageType.Triple:
                    if (AbsoluteActuatorNumber is (>= 17 and <= 20) or (>= 33 and <= 36))
                        return true;
                    break;
                default:
                    return false;
            }
            return false;
        }

        internal void ChangeActuatorRole(ActuatorRole role)
        {
            var assignedRole = Device.VcgCommands.ActuatorMapping.GetFirmwareRoleAssignment(AbsoluteActuatorNumber);

            // The firmware assignment wins: if firmware maps this actuator to a role other than
            // the requested one, the mismatch is logged and the firmware role is used.
            if (assignedRole.HasValue && assignedRole.Value != role)
            {
                Logger.LogInformation("The firmware actuator mapping ({0}) does not match the requested role {1} on {2:X2}.  The firmware assignment will be honored", assignedRole, role, AbsoluteActuatorNumber);
                role = assignedRole.Value;
            }
            else
            {
                // Reached when firmware has no assignment or agrees. A role held by another
                // non-zero actuator number is refused, and Role stays as it was.
                var assignedId = Device.VcgCommands.ActuatorMapping.GetAssignedActuator(role);
                if (assignedId.HasValue && assignedId.Value != AbsoluteActuatorNumber && assignedId is not 0)
                {
                    Logger.LogWarning("Actuator {0:X2} is currently assigned the {1} role. {2:X2} cannot receive this assignment, keeping role: {3}", assignedId, role, AbsoluteActuatorNumber, Role);
                    return;
                }
            }

            var oldName = DisplayName;
            // Aux range checks are overridden before Role is set.
            if (role is ActuatorRole.Aux)
                OverrideAuxRangeChecks();

            // A first assignment from Undefined is not logged.
            if (Role != role && Role is not ActuatorRole.Undefined)
            {
                Logger.LogInformation("Changed {0} role from {1} ({2}) to {3} ({4})", Name, Role, oldName, role, DisplayName);
            }

            Role = role;
        }
    }
}
