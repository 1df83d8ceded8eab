/*
 * Exposes one device's system settings block as typed settings and properties. It turns replies
 * into setting values and puts a confirmation step in front of any write that changes the grain
 * gage type. The constructor registers every setting against its sub-index, and ProcessSdoReply
 * decodes each reply into the matching setting. Each time the type changes, OnGrainGageTypeChanged
 * resets which settings are registered and registers the ones that type uses. The field
 * _previousType is shared by the value-received handler, the confirmation prompt and the write
 * path, so that a cancelled change can put the last known type back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands {
  /// <summary>
  /// Handles both directions for one SDO index: writes go through ExecuteSdoWrite and replies
  /// through ProcessSdoReply. Which settings are visible depends on the current grain gage type.
  /// </summary>
  public class SystemSettingsCommands : SDOCommand<IVCGDevice, VCG.Sdo.SystemSettings>, IGrainGageTypeMonitor {
    /// <summary>
    /// Last confirmed type other than the current one. It stays Unknown until a real change has
    /// been seen, and while it is Unknown a cancelled change restores nothing.
    /// </summary>
    private GrainGageType _previousType;

    /// <summary>
    /// When false, writes of the grain gage type skip the prompt and go straight to the base write
    /// with the caller's timeout, and the heartbeat timeout is not suppressed.
    /// </summary>
    internal bool ConfirmTypeChange { get; set; } = true;
    public SystemSettingsCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory) : base(Sdo.SystemSettingsIndex, (int)H2VCGCommandKeys.SystemSettings, grainGageDevice, loggerFactory) {
      // Unknown is the default, and ShouldDisplay hides it from the pick list. Values outside the
      // enum make ToDisplay throw.
      GrainGageType = RegisterSetting<GrainGageType, int>(VCG.Sdo.SystemSettings.GrainGageSystemType, "GrainGageType", Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_GrainGage_Type, Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_The_type_of_GrainGage, DeviceProperties.VCGPropertyGroups.SystemSettings, false, new GrainGageTypeValidator(), new EnumPickListValueFormatter<GrainGageType>(ToDisplay, ShouldDisplay), null, ELBELIA.Devices.VCG.GrainGageType.Unknown);
      if(GrainGageType != null) {
        GrainGageType.AsDiagnostic(DeviceProperties.VCGPropertyGroups.SystemDiagnosticsGroup);
        // Tracks the previous type. This is separate from the public type-change handler that
        // re-registers settings.
        GrainGageType.ValueReceived += OnGrainGageTypeChanged;
      }
      // Accepts 1 to 20. Its advanced flag uses the same Classic/Single test that the type-change
      // handler applies later. At construction it reads the device's type, not this setting's.
      MaxSubCycleCount = RegisterSetting<int>(VCG.Sdo.SystemSettings.MaxSubCycleCount, "MaxSubCycleCount", Resource.H2Device_Max_SubCycle_Count, Resource.Max_SubCycle_Description, DeviceProperties.VCGPropertyGroups.SystemSettings, null, grainGageDevice.GrainGageType != ELBELIA.Devices.VCG.GrainGageType.Classic && grainGageDevice.GrainGageType != ELBELIA.Devices.VCG.GrainGageType.Single, new NumericPropertyValueValidator(1, 20), null, null, 1);
      HaltOnTareWarning = RegisterSetting<bool>(VCG.Sdo.SystemSettings.HaltOnTareWarning, "HaltOnTareWarning", Resource.HaltOnTareWarning, Resource.HaltOnTareWarning_Description, DeviceProperties.VCGPropertyGroups.SystemSettings, null, true, null, new YesNoBooleanFormatter());
      HaltOnLimitSwitchTimeout = RegisterSetting<bool>(VCG.Sdo.SystemSettings.HaltOnLimitSwitchTimeout, "HaltOnLimitSwitchTimeout", Resource.HaltOnLimitSwitchTimeout, Resource.HaltOnLimitSwitchTimeout_Description, DeviceProperties.VCGPropertyGroups.SystemSettings, null, true, null, new YesNoBooleanFormatter());
      // Accepts 0 to 3. ResetGrainGageSettings repeats the same info and diagnostic groupings,
      // because a Generic gage removes them.
      InsertCount = RegisterSetting<int>(VCG.Sdo.SystemSettings.InsertCount, "InsertCount", Resource.Insert_Count_DisplayName, Resource.The_number_of_inserts_present_in_the_chamber_Description, default, null, false, new NumericPropertyValueValidator(0, 3)).AsInfo(ELBELIA.Devices.DeviceProperties.ReservedPropertyGroupings.ChamberInfoGrouping).AsDiagnostic(ELBELIA.Devices.DeviceProperties.ReservedPropertyGroupings.TestWeightCategory);
      DspBoardType = RegisterProperty<int>(VCG.Sdo.SystemSettings.DspBoardType, "DspBoardType", Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_DSP_Board_Type)?.AsInfo();
      OverrideThreshold = RegisterSetting<bool>(VCG.Sdo.SystemSettings.OverrideThreshold, "OverrideThreshold", Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_Override_Threshold, Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_Bypass_the_minimum_weight_threshold_check_on_the_first_subcycle_of_each_cycle__This_allows_for_capturing_moisture_and_test_weight_data_in_low_yielding_plots_at_the_risk_of_reduced_data_quality_, DeviceProperties.VCGPropertyGroups.SystemSettings);
      OverrideThreshold.Advanced = true;
      // Sent as the enum's int value through EndianAwareBitConverter. The display formatter throws
      // for anything other than the two gate modes.
      IsolationGateMode = RegisterSetting<IsolationGateMode>(VCG.Sdo.SystemSettings.IsolationGateMode, "IsolationGateMode", Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_Isolation_Gate_Mode, Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_Isolation_Gate_Mode_Description, DeviceProperties.VCGPropertyGroups.SystemSettings, v => EndianAwareBitConverter.GetBytes((int)v), false, null, new EnumPickListValueFormatter<IsolationGateMode>(mode => mode switch {
        ELBELIA.Devices.VCG.IsolationGateMode.NormallyOpen => Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_Normally_Open,
        ELBELIA.Devices.VCG.IsolationGateMode.NormallyClosed => Properties.Resources.SystemSettingsCommands_SystemSettingsCommands_Normally_Closed,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
      }), null, ELBELIA.Devices.VCG.IsolationGateMode.NormallyOpen);
      AutoTareCheckDisabled = RegisterSetting<bool>(VCG.Sdo.SystemSettings.AutoTareCheckDisabled, "AutoTareCheckDisabled", Properties.Resources.AutoTareCheckDisabled, Properties.Resources.DisableTheAutoTareCheckThatOccursOnTheModuleWhenExecutingCycleDefaultFalse, DeviceProperties.VCGPropertyGroups.SystemSettings, null, true);
      AutoTareWeightEnabled = RegisterSetting<bool>(VCG.Sdo.SystemSettings.AutoTareWeightEnabled, "AutoTareWeightEnabled", Resource.AutoTareWeight, Resource.WeightAutoTareEnabled_Description, DeviceProperties.VCGPropertyGroups.SystemSettings, null, true);
    }

    public DeviceSetting<bool> AutoTareCheckDisabled { get; }
    public DeviceSetting<bool> AutoTareWeightEnabled { get; }
    public DeviceProperty<int> DspBoardType { get; }
    public DeviceSetting<GrainGageType> GrainGageType { get; }
    public DeviceSetting<bool> HaltOnLimitSwitchTimeout { get; }
    public DeviceSetting<bool> HaltOnTareWarning { get; }
    public DeviceSetting<int> InsertCount { get; }
    public DeviceSetting<IsolationGateMode> IsolationGateMode { get; }
    public DeviceSetting<int> MaxSubCycleCount { get; }
    public DeviceSetting<bool> OverrideThreshold { get; }

    /// <summary>
    /// Order matters: ResetGrainGageSettings first removes MaxSubCycleCount and
    /// HaltOnLimitSwitchTimeout, then the switch adds back only what the new type uses. For
    /// example, Triple ends with MaxSubCycleCount and no halt settings, while ELWS gets the
    /// limit-switch halt without MaxSubCycleCount. It does nothing when the device is not a
    /// ComponentContainer.
    /// </summary>
    public void OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e) {
      if(Device is not ComponentContainer settings) return;
      ResetGrainGageSettings();
      // Reads the device's type rather than e.NewValue.
      MaxSubCycleCount.Advanced = gg.GrainGageType != ELBELIA.Devices.VCG.GrainGageType.Classic && gg.GrainGageType != ELBELIA.Devices.VCG.GrainGageType.Single;
      switch (e.NewValue) {
        case ELBELIA.Devices.VCG.GrainGageType.Triple:
          settings.UnregisterSetting(HaltOnTareWarning);
          settings.UnregisterSetting(HaltOnLimitSwitchTimeout);
          settings.RegisterSetting(MaxSubCycleCount, DeviceProperties.VCGPropertyGroups.SystemSettings);
          break;
        case ELBELIA.Devices.VCG.GrainGageType.ELWS:
          settings.RegisterSetting(HaltOnLimitSwitchTimeout, DeviceProperties.VCGPropertyGroups.SystemSettings);
          break;
        case ELBELIA.Devices.VCG.GrainGageType.Generic:
          settings.UnregisterSetting(HaltOnTareWarning);
          settings.UnregisterSetting(HaltOnLimitSwitchTimeout);
          settings.UnregisterDiagnostic(InsertCount);
          settings.UnregisterInfo(InsertCount);
          settings.UnregisterSetting(InsertCount);
          break;
        case ELBELIA.Devices.VCG.GrainGageType.Stationary:
          break;
        // Covers every type without its own case, such as Classic, Single and Twin.
        default:
          settings.RegisterSetting(MaxSubCycleCount, DeviceProperties.VCGPropertyGroups.SystemSettings);
          settings.RegisterSetting(HaltOnLimitSwitchTimeout, DeviceProperties.VCGPropertyGroups.SystemSettings);
          break;
      }
    }

    /// <summary>
    /// Pick-list label for each type. Unknown shows its enum name and Generic a fixed literal; the
    /// others come from resources.
    /// </summary>
    private static string ToDisplay(GrainGageType arg) {
      switch (arg) {
        case ELBELIA.Devices.VCG.GrainGageType.Unknown:
          return arg.ToString();
        case ELBELIA.Devices.VCG.GrainGageType.Classic:
          return ELBELIA.Devices.VCG.Properties.Resources.Classic;
        case ELBELIA.Devices.VCG.GrainGageType.Single:
          return Resource.Single;
        case ELBELIA.Devices.VCG.GrainGageType.Twin:
          return Resource.Twin;
        case ELBELIA.Devices.VCG.GrainGageType.Triple:
          return Resource.Triple;
        case ELBELIA.Devices.VCG.GrainGageType.Stationary:
          return ELBELIA.Devices.VCG.Properties.Resources.Stationary;
        case ELBELIA.Devices.VCG.GrainGageType.ELWS:
          return ELBELIA.Devices.VCG.Properties.Resources.Entry_Level_Weigh_System;
        case ELBELIA.Devices.VCG.GrainGageType.Generic:
          return "Generic";
        default:
          throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
      }
    }

    /// <summary>
    /// Only the type sub-index is intercepted, and only while ConfirmTypeChange is set. Every other
    /// sub-index goes through to the base write unchanged.
    /// </summary>
    protected override Task ExecuteSdoWrite(short sdoIndex, byte subIndex, byte[] data, int? timeout = null) {
      if ((VCG.Sdo.SystemSettings)subIndex == VCG.Sdo.SystemSettings.GrainGageSystemType && ConfirmTypeChange) return ConfirmGrainGageTypeChange(sdoIndex, subIndex, data);
      return base.ExecuteSdoWrite(sdoIndex, subIndex, data, timeout);
    }

    protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args) {
      CanData dataFrame = args.Data;
      // Every sub-index is decoded from the first four bytes as an Int32, and each case converts
      // it further.
      var value = EndianAwareBitConverter.ToInt32(dataFrame.Data, 0);
      switch (dataFrame.SubIndex) {
        case (byte)VCG.Sdo.SystemSettings.GrainGageSystemType:
          // An undefined or Unknown type raises an error and disables the device. It then returns
          // without marking the reply handled or completing the command.
          if(!Enum.IsDefined(typeof (GrainGageType), value) || value == (int)ELBELIA.Devices.VCG.GrainGageType.Unknown) {
            Device.NotifyErrorOccurred(new ErrorEventArgs(String.Format(Properties.Resources.GrainGageTypeValidator_ValidateValue_The_GrainGage_type__0__is_currently_not_supported_in_this_version_, Convert.ToInt32(value))));
            await Device.Disable().ConfigureAwait(false);
            return;
          }
          await GrainGageType.TrySetValueAsync((GrainGageType)value, false, false).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.MaxSubCycleCount:
          await MaxSubCycleCount.TrySetValueAsync(value, true).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.HaltOnLimitSwitchTimeout:
          // Here the value must be >= 1 to count as true, so -1 becomes false. OverrideThreshold
          // and the other flags further down use != 0 instead, which turns -1 into true.
          await HaltOnLimitSwitchTimeout.TrySetValueAsync(value >= 1, true).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.HaltOnTareWarning:
          await HaltOnTareWarning.TrySetValueAsync(value >= 1, true).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.InsertCount:
          await InsertCount.TrySetValueAsync(value, true).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.DspBoardType:
          await DspBoardType.TrySetValueAsync(value, true).ConfigureAwait(false);
          // Applies only to a board type above zero on a non-Stationary IH2GrainGage. Actuators
          // numbered 5 and 6 are invalidated one by one before the actuator command set refreshes
          // its list of connected actuators.
          if(DspBoardType.Value > 0 && GrainGageType.Value != ELBELIA.Devices.VCG.GrainGageType.Stationary && Device is IH2GrainGage) {
            foreach(var c in Device.VcgCommands.ActuatorCommands.Commands.Where(a => a.AbsoluteActuatorNumber == 5 || a.AbsoluteActuatorNumber == 6)) {
              await c.InvalidateConnected(true).ConfigureAwait(false);
            }
            Device.VcgCommands.ActuatorCommands.InvalidateConnectedActuators();
          }
          break;

        case (byte)VCG.Sdo.SystemSettings.OverrideThreshold:
          await OverrideThreshold.TrySetValueAsync(value != 0, true).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.AutoTareCheckDisabled:
          await AutoTareCheckDisabled.TrySetValueAsync(value != 0, true).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.IsolationGateMode:
          await IsolationGateMode.TrySetValueAsync((IsolationGateMode)value, true).ConfigureAwait(false);
          break;

        case (byte)VCG.Sdo.SystemSettings.AutoTareWeightEnabled:
          await AutoTareWeightEnabled.TrySetValueAsync(value != 0, true).ConfigureAwait(false);
          break;

        default:
          // An unrecognized sub-index throws before Handled is set.
          throw new ArgumentOutOfRangeException();
      }

      // Reached only by the cases that break out of the switch.
      args.Handled = true;
      await CompleteCommand(false).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads evt.Abort right after NotifyErrorOccurred returns, so the choice counts only if a
    /// handler sets it before that call returns. Cancelling restores the previous type locally
    /// without writing and completes the command. Continuing performs the write with a timeout of
    /// 8000.
    /// </summary>
    private async Task ConfirmGrainGageTypeChange(short sdoIndex, byte subIndex, byte[] data) {
      Logger.LogDebug("Intercepting GrainGage type change command before it sends");
      var evt = new ErrorEventArgs(Properties.Resources.SystemSettingsCommands_ConfirmGrainGageTypeChange_Changing_the_GrainGage_type_will_cause_the_graingage_to_reset_to_factory_settings_and_require_recalibration___Do_you_want_to_continue_) {
        IgnoreText = Properties.Resources.SystemSettingsCommands_ConfirmGrainGageTypeChange_Reset,
        AbortText = Resource.Cancel,
        CanRetry = false,
        CanAbort = true,
        IsWarning = true
      };
      Device.NotifyErrorOccurred(evt);
      if(evt.Abort) {
        // Skipped when no earlier type was recorded, which leaves the local value at what was
        // requested.
        if(_previousType != ELBELIA.Devices.VCG.GrainGageType.Unknown) await GrainGageType.SetValueAsync(_previousType).ConfigureAwait(false);
        await CompleteCommand(false).ConfigureAwait(false);
      } else await ExecuteGrainGageTypeChange(sdoIndex, subIndex, data, 8000).ConfigureAwait(false);
    }

    /// <summary>
    /// If the base write throws, the finally still clears the suppression and the exception
    /// propagates with _previousType unchanged.
    /// </summary>
    private async Task ExecuteGrainGageTypeChange(short sdoIndex, byte subIndex, byte[] data, int timeout) {
      // The heartbeat timeout is suppressed during the write, because the reset interrupts the
      // heartbeat; it is restored afterwards.
      var hb = Device.VcgCommands.Heartbeat;
      hb.SuppressHeartbeatTimeout = true;
      try {
        await base.ExecuteSdoWrite(sdoIndex, subIndex, data, timeout).ConfigureAwait(false);
      } finally {
        hb.SuppressHeartbeatTimeout = false;
      }
      // Recorded only after the write returns normally, so a later cancellation rolls back to this
      // type.
      _previousType = this.GrainGageType.Value;
    }

    private void OnGrainGageTypeChanged(object sender, DevicePropertyValueReceivedEventArgs e) {
      // Ignores the first value received (null previous) and repeats of the same value, so
      // _previousType always holds a type that differs from the value that followed it.
      if(e.Previous != null && e.Previous != e.Value) _previousType = (GrainGageType)e.Previous;
    }

    /// <summary>
    /// Returns the optional settings to a common baseline. MaxSubCycleCount and the limit-switch
    /// halt are removed, and InsertCount's info and diagnostic groupings are added again in case
    /// Generic removed them.
    /// </summary>
    private void ResetGrainGageSettings() {
      if(Device is not ComponentContainer settings) return;
      settings.UnregisterSetting(MaxSubCycleCount);
      settings.UnregisterSetting(HaltOnLimitSwitchTimeout);
      InsertCount.AsInfo(ELBELIA.Devices.DeviceProperties.ReservedPropertyGroupings.ChamberInfoGrouping).AsDiagnostic(ELBELIA.Devices.DeviceProperties.ReservedPropertyGroupings.TestWeightCategory);
    }

    /// <summary>
    /// Keeps Unknown out of the choices offered for the type setting.
    /// </summary>
    private bool ShouldDisplay(GrainGageType arg) {
      if(arg == ELBELIA.Devices.VCG.GrainGageType.Unknown) return false;
      return true;
    }
  }
}
