/*
 * Keeps the application's copy of the firmware's actuator mapping: one integer setting per role,
 * each bound to an SDO sub-index, holds the actuator number the firmware assigns to that role.
 * ProcessSdoReply decodes each reply, stores the number in the matching setting, moves the role
 * onto the actuator with that number, demotes any previous holder of the role to Aux, and marks
 * the role as received. GetAssignedActuator and GetFirmwareRoleAssignment answer lookups in either
 * direction. Both only count roles whose reply has arrived since the last Reset, which clears
 * those received flags.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public class ActuatorMappingCommands : SDOCommand<IVCGDevice, ActuatorMapping>
{
    public ActuatorMappingCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory)
        : base(Sdo.ActuatorMappingIndex, (int)H2VCGCommandKeys.ActuatorMappings, grainGageDevice, loggerFactory)
    {
        // One description template and one validator instance are shared by all nine settings, so
        // every role's value is checked against the same actuator number ranges. Each description
        // is the template filled with that role's display name.
        var descriptionTemplate = Resource.ActuatorMappingCommands_ActuatorMappingCommands_Defines_the_actuator_port_assigned_to_control_the__0_;
        var validator = new ActuatorNumberValidator();
        TopGate = RegisterSetting<int>(ActuatorMapping.Top, nameof(TopGate), Resource.TopGateActuatorName,
            string.Format(descriptionTemplate, Resource.TopGateActuatorName),
            PropertyGroup,
            null, true, validator);
        BottomGate = RegisterSetting<int>(ActuatorMapping.Bottom, nameof(BottomGate), Resource.BottomGateActuatorName,
            string.Format(descriptionTemplate, Resource.BottomGateActuatorName),
            PropertyGroup,
            null, true, validator);
        Separator = RegisterSetting<int>(ActuatorMapping.Separator, nameof(Separator), Resource.SeparatorActuatorName,
            string.Format(descriptionTemplate, Resource.SeparatorActuatorName),
            PropertyGroup,
            null, true, validator);
        Isolation = RegisterSetting<int>(ActuatorMapping.Isolation, nameof(Isolation), Resource.IsolationActuatorName,
            string.Format(descriptionTemplate, Resource.IsolationActuatorName),
            PropertyGroup,
            null, true, validator);
        Left = RegisterSetting<int>(ActuatorMapping.Left, nameof(Left), Resource.LeftHopperActuatorName,
            string.Format(descriptionTemplate, Resource.LeftHopperActuatorName),
            PropertyGroup,
            null, true, validator);
        Right = RegisterSetting<int>(ActuatorMapping.Right, nameof(Right), Resource.RightHopperActuatorName,
            string.Format(descriptionTemplate, Resource.RightHopperActuatorName),
            PropertyGroup,
            null, true, validator);
        Right2 = RegisterSetting<int>(ActuatorMapping.Right2, nameof(Right2), Resource.RightHopper2ActuatorName,
            string.Format(descriptionTemplate, Resource.RightHopper2ActuatorName),
            PropertyGroup,
            null, true, validator);
        Diverter = RegisterSetting<int>(ActuatorMapping.Diverter, nameof(Diverter), Resource.DiverterActuatorName,
            string.Format(descriptionTemplate, Resource.DiverterActuatorName),
            PropertyGroup,
            null, true, validator);
        Evacuation = RegisterSetting<int>(ActuatorMapping.Evacuation, nameof(Evacuation), Resource.EvacuationGateActuatorName,
            string.Format(descriptionTemplate, Resource.EvacuationGateActuatorName),
            PropertyGroup,
            null, true, validator);
    }

    public DeviceSetting<int> BottomGate { get; }
    public DeviceSetting<int> Diverter { get; }
    public DeviceSetting<int> Evacuation { get; }
    public DeviceSetting<int> Isolation { get; }
    
    /// <summary>
    /// Gets the firmware assigned role for the actuator
    /// </summary>
    /// <param name="absoluteActuatorNumber">Zero based actuator number that has been reported to the application</param>
    /// <returns>The role or null if not set or received</returns>
    public ActuatorRole? this[int absoluteActuatorNumber] => GetFirmwareRoleAssignment(absoluteActuatorNumber);

    public DeviceSetting<int> Left { get; }
    public DevicePropertyGrouping PropertyGroup { get; }
    public DeviceSetting<int> Right { get; }
    public DeviceSetting<int> Right2 { get; }
    public DeviceSetting<int> Separator { get; }
    public DeviceSetting<int> TopGate { get; }

    /// <summary>
    /// A setting can hold a value before any reply has arrived, so the received flag is checked
    /// first. Until the firmware has reported the role, the result is null rather than that value.
    /// Roles outside the nine mapped ones, such as Aux, also return null.
    /// </summary>
    public int? GetAssignedActuator(ActuatorRole role)
    {
        if (!HasReceivedMappedAssignment(role))
            return null;
        switch (role)
        {
            case ActuatorRole.TopGate:
                return TopGate.Value;
            case ActuatorRole.BottomGate:
                return BottomGate.Value;
            case ActuatorRole.Separator:
                return Separator.Value;
            case ActuatorRole.Evacuation:
                return Evacuation.Value;
            case ActuatorRole.Isolation:
                return Isolation.Value;
            case ActuatorRole.Diverter:
                return Diverter.Value;
            case ActuatorRole.LeftHopper:
                return Left.Value;
            case ActuatorRole.RightHopper:
                return Right.Value;
            case ActuatorRole.Right2Hopper:
                return Right2.Value;
            default:
                return null;
        }
    }

    /// <summary>
    /// Gets the current firmware assigned role for the specified actuator
    /// </summary>
    /// <param name="absoluteActuatorNumber">The actuator number</param>
    /// <returns></returns>
    public ActuatorRole? GetFirmwareRoleAssignment(int absoluteActuatorNumber)
    {
        // Checked in a fixed order, so if two roles report the same actuator number the first
        // match here wins.
        if( TopGate.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.TopGate))
            return ActuatorRole.TopGate;
        if (BottomGate.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.BottomGate))
            return ActuatorRole.BottomGate;
        if( Separator.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.Separator))
            return ActuatorRole.Separator;
        if( Evacuation.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.Evacuation))
            return ActuatorRole.Evacuation;
        if( Right.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.RightHopper))
            return ActuatorRole.RightHopper;
        if( Right2.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.Right2Hopper))
            return ActuatorRole.Right2Hopper;
        if( Left.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.LeftHopper))
            return ActuatorRole.LeftHopper;
        if( Isolation.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.Isolation))
            return ActuatorRole.Isolation;
        if( Diverter.Value == absoluteActuatorNumber && HasReceivedMappedAssignment(ActuatorRole.Diverter))
            return ActuatorRole.Diverter;
        return null;
    }

    /// <summary>
    /// Entries are only ever written as true, so this amounts to asking whether a reply for the
    /// role has been processed since the last Reset.
    /// </summary>
    public bool HasReceivedMappedAssignment(ActuatorRole role)
    {
        return _mappingReceived.ContainsKey(role) && _mappingReceived[role];
    }

    public override void Reset()
    {
        base.Reset();
        // After clearing, every lookup by role or by actuator number returns null until fresh
        // replies arrive, even though the settings keep their last values.
        _mappingReceived.Clear();        
    }

    /// <summary>
    /// Tracks which roles have had a mapping reply. It is filled by ProcessSdoReply and emptied by
    /// Reset.
    /// </summary>
    private readonly Dictionary<ActuatorRole,bool> _mappingReceived = new();

    /// <inheritdoc />
    protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        // The reply's sub-index identifies the role. An unknown sub-index throws in the switch
        // below, before any setting, role or received flag is changed.
        var subIndex = (ActuatorMapping)args.Data.SubIndex;

        // The actuator number is read from the first four payload bytes as little-endian; for
        // example, bytes 12 00 00 00 give 18.
        var actuatorIndex = (int)EndianAwareBitConverter.ToUInt32(args.Data.Data, 0, Endianness.LittleEndian);

        // update the setting first
        switch ( subIndex )
        {
            case ActuatorMapping.Top:
                await TopGate.SetValueAsync(actuatorIndex ).ConfigureAwait(false);
                break;
            case ActuatorMapping.Bottom:
                await BottomGate.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            case ActuatorMapping.Separator:
                await Separator.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            case ActuatorMapping.Isolation:
                await Isolation.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            case ActuatorMapping.Left:
                await Left.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            case ActuatorMapping.Right:
                await Right.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            case ActuatorMapping.Right2:
                await Right2.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            case ActuatorMapping.Diverter:
                await Diverter.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            case ActuatorMapping.Evacuation:
                await Evacuation.SetValueAsync(actuatorIndex).ConfigureAwait(false);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // next find the device for the actuator and update the role. We start by just getting the actuator. If we find it and it does not match the new role
        // we check the other actuators to see if there is one that has the role we are assisgning it. If there is, we set to the aux role.
        // Theoretically, we should also clear the previous assignment for this role as we may not get that information
        
        var actuator = Device.VcgCommands.ActuatorCommands.Get(actuatorIndex);
        // The role is resolved only after the setting has been stored. A reply for a known
        // sub-index therefore updates the setting even when no actuator has that number.
        var role = GetRole(subIndex);
        // Roles are moved only when an actuator with this number exists and does not already hold
        // the role. Example: a Top reply with 18, where actuator 18 is Aux and another actuator
        // holds TopGate, demotes that other actuator to Aux and then gives 18 the TopGate role.
        // When no actuator is found, nothing is reassigned, but the role is still marked received
        // below.
        if (actuator != null && actuator.Role != role)
        {
            // look through other actuators first. If to find one with the new role, then change it to an auxilary role
            var existingActuator = Device.VcgCommands.ActuatorCommands.Get(role);
            if (existingActuator != null)
            {
                Logger.LogInformation("Removing actuator {0} from the role {1} and assigning it the role of aux", existingActuator.Name, role);
                await existingActuator.SetRole(ActuatorRole.Aux);
            }
            Logger.LogWarning("Assigning actuator {0:X2}({1}) to the role of {2}", actuatorIndex, actuator.Name, subIndex);
            await actuator.SetRole(role);
        }
        // The role counts as received whether or not an actuator was reassigned, so lookups start
        // returning the stored number from here on.
        if( !_mappingReceived.ContainsKey(role))
            _mappingReceived.Add(role, true);
        _mappingReceived[role] = true;
        args.Handled = true;
        // Completion comes last, so the setting, any role changes and the received flag are all in
        // place before the command finishes.
        await CompleteCommand();
    }

    /// <summary>
    /// This translation from SDO sub-index to role must stay in step with the switch in
    /// ProcessSdoReply; a sub-index missing here throws.
    /// </summary>
    private ActuatorRole GetRole(ActuatorMapping subIndex)
    {
        return subIndex switch
        {
            ActuatorMapping.Top => ActuatorRole.TopGate,
            ActuatorMapping.Bottom => ActuatorRole.BottomGate,
            ActuatorMapping.Separator => ActuatorRole.Separator,
            ActuatorMapping.Isolation => ActuatorRole.Isolation,
            ActuatorMapping.Left => ActuatorRole.LeftHopper,
            ActuatorMapping.Right => ActuatorRole.RightHopper,
            ActuatorMapping.Right2 => ActuatorRole.Right2Hopper,
            ActuatorMapping.Diverter => ActuatorRole.Diverter,
            ActuatorMapping.Evacuation => ActuatorRole.Evacuation,
            _ => throw new ArgumentOutOfRangeException(nameof(subIndex), subIndex, null)
        };
    }
}
