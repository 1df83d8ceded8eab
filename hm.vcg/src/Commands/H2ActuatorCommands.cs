/*
 * Configures a grain gage's actuators from their absolute actuator number and the gage type,
 * giving each one a role, display name, sort position and timing limits. OverrideActuatorSettings
 * is the entry point: it clears SortOrder, updates the connected state for the low-numbered
 * actuators, picks a role for each number and GrainGageType, and passes it to SetRole. SetRole
 * runs the base implementation first. It then sets DisplayName and calls one of the private
 * Override...RangeChecks methods, which replace the inherited open-transition, close-transition
 * and open-state validators and their defaults, and most also set SortOrder. Every role branch
 * then jumps to the Other case, which logs the change and stores Role. Most of the range methods
 * read Device.IsDeveloperModeActive when they run, and developer mode widens their ranges.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    /// Specializes the inherited actuator commands for an IH2GrainGage device. The constructor
    /// keeps a typed reference to the gage so the role handling can read its GrainGageType, and the
    /// overrides supply role-specific names, essential-role rules and timing validators.
    /// </summary>
    public class H2ActuatorCommands : ActuatorCommands
    {
        /// <summary>
        /// The same object handed to the base constructor, kept with its IH2GrainGage type so
        /// GrainGageType can be read when choosing an Aux display name and the bottom or evacuation
        /// gate limits.
        /// </summary>
        private readonly IH2GrainGage _h2GrainGage;

        /// <summary>
        /// Passes every argument to the base unchanged and keeps the gage in its narrower interface
        /// type.
        /// </summary>
        public H2ActuatorCommands(short sdoIndex, IH2GrainGage grainGageDevice, byte gatewayNodeId, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(sdoIndex, grainGageDevice, gatewayNodeId, loggerFactory)
        {
            _h2GrainGage = grainGageDevice;
        }

        /// <summary>
        /// Applies a role in three steps: the base SetRole runs first, the role-specific branch
        /// then sets DisplayName and validators, and finally the shared Other case logs and stores
        /// Role. A value not listed here throws ArgumentOutOfRangeException before Role is stored.
        /// </summary>
        public override async Task SetRole(ActuatorRole role)
        {
            // Awaited before anything else, so the assignments in the branches below come after it
            // and take effect last.
            await base.SetRole(role);
            // Captured after the base call but before any branch assigns DisplayName, so the log
            // line can show the name the actuator had before this change.
            var oldDisplayName = DisplayName;
            switch (role)
            {
                // Undefined keeps the current DisplayName and gets the fixed second-aux limits,
                // with an open-state default of 0 and no SortOrder assignment.
                case ActuatorRole.Undefined:
                    OverrideSecondAuxRangeChecks();
                    // Each goto case jumps to the Other branch, so every role ends by running the
                    // same logging and assignment; without the jump that role would never store
                    // Role.
                    goto case ActuatorRole.Other;
                // The named gate roles repeat one pattern: a fixed resource name as DisplayName,
                // the same name passed to OverrideOpenStateTimeDescriptionActuatorName, then the
                // role's own range checks.
                case ActuatorRole.TopGate:
                    DisplayName = Resource.TopGateActuatorName;
                    OverrideOpenStateTimeDescriptionActuatorName(Resource.TopGateActuatorName);
                    OverrideTopGateRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.BottomGate:
                    DisplayName = Resource.BottomGateActuatorName;
                    OverrideOpenStateTimeDescriptionActuatorName(Resource.BottomGateActuatorName);
                    OverrideBottomGateRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.Separator:
                    DisplayName = Resource.SeparatorActuatorName;
                    OverrideOpenStateTimeDescriptionActuatorName(Resource.SeparatorActuatorName);
                    OverrideSeparatorGateRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.Evacuation:
                    DisplayName = Resource.EvacuationGateActuatorName;
                    OverrideOpenStateTimeDescriptionActuatorName(Resource.EvacuationGateActuatorName);
                    OverrideEvacGateRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.Isolation:
                    DisplayName = Resource.IsolationActuatorName;
                    OverrideOpenStateTimeDescriptionActuatorName(Resource.IsolationActuatorName);
                    // Isolation takes the same OverrideAuxRangeChecks limits as the Aux role, not
                    // a method of its own.
                    OverrideAuxRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.Aux:
                    // Generic gages keep whatever DisplayName they already had; every other gage
                    // type takes the name from GetAuxDisplayName.
                    if (_h2GrainGage.GrainGageType != GrainGageType.Generic)
                    {
                        DisplayName = this.GetAuxDisplayName();
                    }
                    OverrideAuxRangeChecks();
                    goto case ActuatorRole.Other;
                // Diverter and the four hopper roles set DisplayName and limits but do not call
                // OverrideOpenStateTimeDescriptionActuatorName.
                case ActuatorRole.Diverter:
                    DisplayName = Resource.DiverterActuatorName;
                    OverrideDiverterRangeChecks();
                    goto case ActuatorRole.Other;
                // All four hopper roles share OverrideHopperRangeChecks and so end up with
                // identical limits and SortOrder 4.
                case ActuatorRole.LeftHopper:
                    DisplayName = Resource.LeftHopperActuatorName;
                    OverrideHopperRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.RightHopper:
                    DisplayName = Resource.RightHopperActuatorName;
                    OverrideHopperRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.RightHopper1:
                    DisplayName = Resource.RightHopper1ActuatorName;
                    OverrideHopperRangeChecks();
                    goto case ActuatorRole.Other;
                case ActuatorRole.Right2Hopper:
                    DisplayName = Resource.RightHopper2ActuatorName;
                    OverrideHopperRangeChecks();
                    goto case ActuatorRole.Other;
                // Other changes no name or limits of its own; reached directly it only logs and
                // records the role.
                case ActuatorRole.Other:
                    // Compared before the assignment below. Leaving Undefined is never logged,
                    // while a change such as Aux to TopGate logs both roles with both display
                    // names.
                    if (Role != role && Role != ActuatorRole.Undefined)
                    {
                        Logger.LogInformation("Changed {0} role from {1} ({2}) to {3} ({4})",
                            Name, Role, oldDisplayName, role, DisplayName);
                    }
                    // Assigned last, so Role changes only after the name and limits for the new
                    // role are in place.
                    Role = role;
                    break;
                default:
                    // Reached only for enum values not named above, and it throws before Role is
                    // changed.
                    throw new ArgumentOutOfRangeException(nameof(role), role, null);
            }
        }

        /// <summary>
        /// Maps the current Role to the same resource names SetRole assigns. Aux, Other, Undefined
        /// and any unlisted role fall back to the base default, so the Aux name from
        /// GetAuxDisplayName is not produced here.
        /// </summary>
        protected override string GetDefaultDisplayName()
        {
            switch (Role)
            {
                case ActuatorRole.TopGate:
                    return Resource.TopGateActuatorName;
                case ActuatorRole.BottomGate:
                    return Resource.BottomGateActuatorName;
                case ActuatorRole.Separator:
                    return Resource.SeparatorActuatorName;
                case ActuatorRole.Evacuation:
                    return Resource.EvacuationGateActuatorName;
                case ActuatorRole.Isolation:
                    return Resource.IsolationActuatorName;
                case ActuatorRole.Diverter:
                    return Resource.DiverterActuatorName;
                case ActuatorRole.LeftHopper:
                    return Resource.LeftHopperActuatorName;
                case ActuatorRole.RightHopper:
                    return Resource.RightHopperActuatorName;
                case ActuatorRole.RightHopper1:
                    return Resource.RightHopper1ActuatorName;
                case ActuatorRole.Right2Hopper:
                    return Resource.RightHopper2ActuatorName;
                default:
                    return base.GetDefaultDisplayName();
            }
        }

        /// <summary>
        /// Returns false for the nine listed roles and true for every other value, including Aux,
        /// Other, Undefined and Right2Hopper, which has a display name above but is not in this
        /// list.
        /// </summary>
        protected override bool IsNonEssentialRole()
        {
            switch (Role)
            {
                //The following roles are the essential roles.
                case ActuatorRole.TopGate:
                case ActuatorRole.BottomGate:
                case ActuatorRole.Separator:
                case ActuatorRole.Evacuation:
                case ActuatorRole.Isolation:
                case ActuatorRole.Diverter:
                case ActuatorRole.LeftHopper:
                case ActuatorRole.RightHopper:
                case ActuatorRole.RightHopper1:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Derives the role from AbsoluteActuatorNumber and grainGageType. Numbers 0x01 to 0x06
        /// also update the connection state, 0x11 to 0x18 and 0x21 to 0x28 leave it alone, and any
        /// other number is logged and made Undefined. An unknown grainGageType throws in every
        /// branch that switches on it, after any UpdateIsConnected call in that branch has already
        /// run.
        /// </summary>
        protected override async Task OverrideActuatorSettings(GrainGageType grainGageType)
        {
            SortOrder = null;
            // Overridden by role set below, so they'll always sort to the bottom
            // if left as null.
            switch (AbsoluteActuatorNumber)
            {
                // 0x01 to 0x04 are always reported as connected. On a Classic gage they become
                // TopGate, BottomGate, Separator and Isolation in that order; on Single, Triple
                // and Twin, 0x01 is Isolation and 0x02 to 0x04 are Aux.
                case 0x01:
                    await UpdateIsConnected(true);
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.Isolation);
                            break;
                        case GrainGageType.Classic:
                            await SetRole(ActuatorRole.TopGate);
                            break;
                        case GrainGageType.Stationary:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        // ELWS uses 0x01 as its BottomGate and 0x02 as its Isolation actuator.
                        case GrainGageType.ELWS:
                            await SetRole(ActuatorRole.BottomGate);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x02:
                    await UpdateIsConnected(true);
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        // Stationary gages use 0x02 as the evacuation gate, so
                        // OverrideEvacGateRangeChecks takes its Stationary branch.
                        case GrainGageType.Stationary:
                            await SetRole(ActuatorRole.Evacuation);
                            break;
                        case GrainGageType.Classic:
                            await SetRole(ActuatorRole.BottomGate);
                            break;
                        case GrainGageType.ELWS:
                            await SetRole(ActuatorRole.Isolation);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x03:
                    await UpdateIsConnected(true);
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        case GrainGageType.Classic:
                            await SetRole(ActuatorRole.Separator);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x04:
                    await UpdateIsConnected(true);
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        case GrainGageType.Classic:
                            await SetRole(ActuatorRole.Isolation);
                            // Set after SetRole returns, so it replaces any value the Isolation
                            // role set; a Classic 0x04 actuator therefore sorts at 3, the same
                            // value an evacuation gate gets.
                            SortOrder = 3;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x05:
                    // Example: DspBoardType.Value 1 on a Twin gage reports connected, while a
                    // value of 0 on any gage type reports not connected.
                    await UpdateIsConnected(Device.VcgCommands.SystemSettings.DspBoardType.Value > 0 && (grainGageType != GrainGageType.Stationary)); //Should send CHECKED even when not installed, since this can be added later. Exception: There is no evac gate on the stationary WS, so this command is not supported.
                    // Every gage type ends as Aux here; only the connection state above depends on
                    // the type and the board.
                    switch (grainGageType)
                    {
                        case GrainGageType.ELWS:
                        case GrainGageType.Classic:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Stationary:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x06:
                    await UpdateIsConnected(Device.VcgCommands.SystemSettings.DspBoardType.Value > 0 && (grainGageType != GrainGageType.Stationary)); //Should send CHECKED even when not installed, since this can be added later. Exception: There is no isolation gate on the stationary WS, so this command is not supported.
                    if (grainGageType == GrainGageType.Stationary)
                    {
                        await UpdateIsConnected(false);
                    }
                    switch (grainGageType)
                    {
                        case GrainGageType.ELWS:
                        case GrainGageType.Classic:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Stationary:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                // From 0x11 on, no connection update is made. 0x11 to 0x14 hold TopGate,
                // BottomGate, Separator and Evacuation for Single, Triple and Twin gages, and
                // every other type gets Aux.
                case 0x11:
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.TopGate);
                            break;
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x12:
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.BottomGate);
                            break;
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x13:
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.Separator);
                            break;
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x14:
                    switch (grainGageType)
                    {
                        case GrainGageType.Single:
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.Evacuation);
                            break;
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                // Aux for every gage type with no type check, so these numbers never throw on an
                // unknown GrainGageType.
                case 0x15:
                case 0x16:
                case 0x17:
                case 0x18:
                    await SetRole(ActuatorRole.Aux);
                    break;
                // 0x21 to 0x24 hold the hopper and diverter roles. Twin uses 0x21 and 0x22 as its
                // left and right hopper, Triple uses 0x21 to 0x23 as three hoppers and 0x24 as the
                // diverter, and Single and the other types get Aux.
                case 0x21:
                    switch (grainGageType)
                    {
                        case GrainGageType.Triple:
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.LeftHopper);
                            break;
                        case GrainGageType.Single:
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x22:
                    switch (grainGageType)
                    {
                        case GrainGageType.Triple:
                            await SetRole(ActuatorRole.RightHopper1);
                            break;
                        case GrainGageType.Twin:
                            await SetRole(ActuatorRole.RightHopper);
                            break;
                        case GrainGageType.Single:
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x23:
                    switch (grainGageType)
                    {
                        case GrainGageType.Triple:
                            await SetRole(ActuatorRole.Right2Hopper);
                            break;
                        case GrainGageType.Single:
                        case GrainGageType.Twin:
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x24:
                    switch (grainGageType)
                    {
                        case GrainGageType.Triple:
                            await SetRole(ActuatorRole.Diverter);
                            break;
                        case GrainGageType.Single:
                        case GrainGageType.Twin:
                        case GrainGageType.Classic:
                        case GrainGageType.Stationary:
                        case GrainGageType.ELWS:
                        case GrainGageType.Generic:
                            await SetRole(ActuatorRole.Aux);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(grainGageType), grainGageType, null);
                    }
                    break;
                case 0x25:
                case 0x26:
                case 0x27:
                case 0x28:
                    await SetRole(ActuatorRole.Aux);
                    break;
                default:
                    // X2 prints the number as two hex digits, so an actuator numbered 0x07 logs as
                    // 07.
                    Logger.LogError("Invalid absolute actuator number {0:X2} on actuator {1}", AbsoluteActuatorNumber, Name);
                    //Assign off role because unit may be checking all gates. Invalid gates should be off while valid gates are on.
                    await SetRole(ActuatorRole.Undefined);
                    break;
            }
        }

        /// <summary>
        /// Sets the bottom gate's three validators, their defaults and its SortOrder; the later
        /// ELWS check can replace the open-state validator chosen by the mode branch.
        /// </summary>
        private void OverrideBottomGateRangeChecks()
        {
            if (Device.IsDeveloperModeActive)
            {
                // Developer mode widens every bottom-gate range to 100 to 5000 while keeping the
                // normal-mode increments of 25, 50 and 50.
                _openTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 50 };
                _openStateValidator = new NumericPropertyValueValidator(100, 5000) { IncrementSize = 50 };
            }
            else
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(300, 600) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(300, 1600) { IncrementSize = 50 };
                _openStateValidator =
                    new NumericPropertyValueValidator(500, 2000) { IncrementSize = 50 }; //Can be up to 20 seconds to compensate for air lock
            }

            // Checked after the developer-mode branch and so overrides it: an ELWS bottom gate's
            // open-state range is 500 to 15000 in either mode.
            if (_h2GrainGage.GrainGageType == GrainGageType.ELWS)
            {
                _openStateValidator = new NumericPropertyValueValidator(500, 15000) { IncrementSize = 50 }; //Can be up to 150 seconds for ELWS gate to fill.
            }

            // Defaults are set whatever the mode or gage type; in normal mode each lies inside its
            // range: 300 within 300 to 600, 800 within 300 to 1600, and 1100 within 500 to 2000.
            _openTransitionTimeDefault = 300;

            _closeTransitionTimeDefault = 800;

            _openStateTimeDefault = 1100;

            // SortOrder 1 follows the top gate's 0.
            SortOrder = 1;

        }

        /// <summary>
        /// Diverter limits all step by 25. In normal mode the defaults 400, 400 and 500 fall within
        /// 400 to 1000, 400 to 1000 and 300 to 600. SortOrder 6 is the highest value set in this
        /// file.
        /// </summary>
        private void OverrideDiverterRangeChecks()
        {
            if (Device.IsDeveloperModeActive)
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
                _openStateValidator = new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
            }
            else
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(400, 1000) { IncrementSize = 25 };
                _openStateValidator =
                    new NumericPropertyValueValidator(300, 600) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(400, 1000) { IncrementSize = 25 };
            }

            _openTransitionTimeDefault = 400;
            _closeTransitionTimeDefault = 400;
            _openStateTimeDefault = 500;
            SortOrder = 6;

        }

        /// <summary>
        /// Evacuation limits depend first on gage type. Non-Stationary gages choose between
        /// developer and normal ranges, while Stationary uses fixed transition ranges of 300 to
        /// 15000 in either mode and leaves the open-state validator as it was before this call.
        /// </summary>
        private void OverrideEvacGateRangeChecks()
        {
            if (_h2GrainGage.GrainGageType != GrainGageType.Stationary)
            {
                // Developer mode lets the open state run to 30000, twice the normal maximum of
                // 15000.
                if (Device.IsDeveloperModeActive)
                {
                    _openTransitionValidator =
                        new NumericPropertyValueValidator(100, 5000) { IncrementSize = 100 };
                    _closeTransitionValidator =
                        new NumericPropertyValueValidator(100, 5000) { IncrementSize = 100 };
                    _openStateValidator = new NumericPropertyValueValidator(100, 30000) { IncrementSize = 100 };
                }
                else
                {
                    _openTransitionValidator =
                        new NumericPropertyValueValidator(400, 2000) { IncrementSize = 100 };
                    _closeTransitionValidator =
                        new NumericPropertyValueValidator(800, 2000) { IncrementSize = 100 };
                    _openStateValidator = new NumericPropertyValueValidator(1000, 15000) { IncrementSize = 100 };
                }

                // The transition defaults 400 and 800 are the lower bounds of the normal-mode
                // ranges 400 to 2000 and 800 to 2000.
                _openTransitionTimeDefault = 400;
                _closeTransitionTimeDefault = 800;
            }
            else //Stationary.
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(300, 15000) { IncrementSize = 100 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(300, 15000) { IncrementSize = 100 };
                // Both Stationary transitions default to 1500, inside the 300 to 15000 range.
                _openTransitionTimeDefault = 1500;
                _closeTransitionTimeDefault = 1500;
            }

            // Applied for every gage type; for a non-Stationary gage in normal mode it lies in the
            // 1000 to 15000 open-state range.
            _openStateTimeDefault = 1100;

            // SortOrder 3 places the evacuation gate after the separator's 2.
            SortOrder = 3;

        }

        /// <summary>
        /// Hopper limits all step by 100 and are shared by the left hopper and the three right
        /// hopper roles. The normal-mode defaults are an open state of 400 within 300 to 2000, and
        /// an open transition of 600 and a close transition of 400, both within 400 to 2000.
        /// </summary>
        private void OverrideHopperRangeChecks()
        {
            if (Device.IsDeveloperModeActive)
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 100 };
                _openStateValidator = new NumericPropertyValueValidator(100, 5000) { IncrementSize = 100 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 100 };
            }
            else
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(400, 2000) { IncrementSize = 100 };
                _openStateValidator =
                    new NumericPropertyValueValidator(300, 2000) { IncrementSize = 100 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(400, 2000) { IncrementSize = 100 };
            }

            _openStateTimeDefault = 400;

            _openTransitionTimeDefault = 600;
            _closeTransitionTimeDefault = 400;
            // SortOrder 4 puts hoppers after the gates, which use 0 to 3, and before the diverter
            // at 6.
            SortOrder = 4;

        }

        /// <summary>
        /// Called only for the Undefined role. There is no developer-mode branch, so the ranges are
        /// fixed; the open state may be 0, matching its default of 0, and SortOrder is not touched.
        /// </summary>
        private void OverrideSecondAuxRangeChecks()
        {
            _openTransitionValidator =
                new NumericPropertyValueValidator(200, 20000) { IncrementSize = 100 };
            _openStateValidator =
                new NumericPropertyValueValidator(0, 30000) { IncrementSize = 100 }; //Long open time to handle high pressure ignore gates, which are never transitioned
            _closeTransitionValidator =
                new NumericPropertyValueValidator(200, 20000) { IncrementSize = 100 };

            _openStateTimeDefault = 0;

            _openTransitionTimeDefault = 400;

            _closeTransitionTimeDefault = 400;
        }

        /// <summary>
        /// Separator limits step by 25. In normal mode the open transition is held to 300 to 350.
        /// </summary>
        private void OverrideSeparatorGateRangeChecks()
        {
            if (Device.IsDeveloperModeActive)
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
                _openStateValidator = new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
            }
            else
            {

                _openTransitionValidator =
                    new NumericPropertyValueValidator(300, 350) { IncrementSize = 25 };
                _openStateValidator =
                    new NumericPropertyValueValidator(600, 2000) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(400, 800) { IncrementSize = 25 };
            }

            // In normal mode each default sits on a range edge: open state 600 at the minimum of
            // 600 to 2000, open transition 300 at the minimum of 300 to 350, and close transition
            // 800 at the maximum of 400 to 800.
            _openStateTimeDefault = 600;

            _openTransitionTimeDefault = 300;

            _closeTransitionTimeDefault = 800;
            // The separator is the only role in this file that sets verb keys, using the Down and
            // Up resource keys for its open and close actions.
            OpenVerbResourceKey = "Down";
            CloseVerbResourceKey = "Up";
            // SortOrder 2 places the separator between the bottom gate at 1 and the evacuation
            // gate at 3.
            SortOrder = 2;

        }

        /// <summary>
        /// Top gate limits step by 25. The normal-mode defaults are an open transition of 300
        /// within 300 to 600, a close transition of 800 within 400 to 1600, and an open state of
        /// 400 at the minimum of 400 to 800.
        /// </summary>
        private void OverrideTopGateRangeChecks()
        {
            if (Device.IsDeveloperModeActive)
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
                _openStateValidator = new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(100, 5000) { IncrementSize = 25 };
            }
            else
            {
                _openTransitionValidator =
                    new NumericPropertyValueValidator(300, 600) { IncrementSize = 25 };
                _openStateValidator =
                    new NumericPropertyValueValidator(400, 800) { IncrementSize = 25 };
                _closeTransitionValidator =
                    new NumericPropertyValueValidator(400, 1600) { IncrementSize = 25 };
            }

            _openTransitionTimeDefault = 300;

            _closeTransitionTimeDefault = 800;

            _openStateTimeDefault = 400;
            // SortOrder 0 is the lowest value this file assigns.
            SortOrder = 0;

        }
    }
}
