/*
 * Drives one valve actuator over CAN and mirrors its state, limit switches and timing settings as
 * device properties. The constructor derives the module and actuator numbers from the SDO index
 * and registers the settings. Open, Close and Cycle set pending flags and a timeout, then send an
 * RPDO2 frame to the module node. ProcessReply reads TPDO4 status frames to update State, clear
 * the pending flags and complete the command. ProcessSdoReply copies setting values read back from
 * the module into the properties. The settings are unregistered on every connection change and
 * registered again only while IsConnected is true.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.DeviceProperties;
using Microsoft.Extensions.Logging;
using DorneBex.Core;


namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Each instance serves one actuator, chosen by the SDO index given to the constructor, on the
/// module at moduleNodeId. The pending flags, CyclePending and _interceptedState are shared by the
/// send path, ProcessReply and CompleteCommand.
/// </summary>
public class ActuatorCommandsBase<T>: SDOCommand<T, Sdo.ActuatorSettings>, IVCGActuatorCommands where T: IVCGModule {
  public event EventHandler<AsyncEventArgs> IsConnectedChanged;
  private readonly byte _moduleNodeId;
  /// <summary>
  /// Measures how long one open or close takes. InvalidateTimer restarts it when a pending flag is
  /// set and logs the elapsed time when the flag is cleared.
  /// </summary>
  private readonly Stopwatch _timer = new Stopwatch();
  protected readonly DeviceProperty<VCGActuatorState> _stateProperty;
  private bool _closePending;
  protected int _closeTransitionTimeDefault;
  protected NumericPropertyValueValidator _closeTransitionValidator;
  /// <summary>
  /// The last state seen for this actuator in a frame from another module, recorded by
  /// ProcessActuatorModuleData. CompleteCommand reads it to decide whether a failed command reached
  /// its final state anyway.
  /// </summary>
  private VCGActuatorState _interceptedState;
  private bool _openPending;
  protected int _openStateTimeDefault;
  protected NumericPropertyValueValidator _openStateValidator;
  protected int _openTransitionTimeDefault;
  protected NumericPropertyValueValidator _openTransitionValidator;
  private string _suffix;
  public IReadOnlyList<string> Categories { get; } = new List<string>();
  public DevicePropertyGrouping PropertyGroup { get; protected set; }
  public override bool IsHandler => true;
  public DeviceSetting<int> OpenTransitionTimeProperty { get; }
  public DeviceSetting<int> CloseTransitionTimeProperty { get; }
  public DeviceSetting<int> OpenStateTimeProperty { get; }
  public DeviceSetting<ActuatorType> ActuatorTypeProperty { get; }
  public DeviceSetting<bool> LimitSwitchOnCloseProperty { get; }
  public DeviceSetting<bool> LimitSwitchOnOpenProperty { get; }
  public DeviceSetting<string> CustomNameProperty { get; }
  public DeviceSetting<string> CustomOpenNameProperty { get; }
  public DeviceSetting<string> CustomCloseNameProperty { get; }
  public override string Name { get; }
  /// <summary>
  /// Built once and cached, so it stays fixed even if later code would give a different value.
  /// Absolute actuator 10 gives "_0A" and 3 gives "_03". The suffix keeps property names unique
  /// across actuators.
  /// </summary>
  public string PropertyNameSuffix => _suffix ?? (_suffix = "_" + AbsoluteActuatorNumber.ToString("X2"));
  protected int DefaultOrder { get; }
  protected int? SortOrder { get; set; }
  public bool CyclePending { get; protected set; }
  public bool IsConnected { get; private set; }
  public VCGActuatorState State {
    get => _stateProperty.Value;
    private set => _stateProperty.SetValue(value);
  }
  public string DisplayName {
    get => CustomNameProperty.Value;
    set => CustomNameProperty.SetValue(value);
  }
  /// <summary>
  /// SortOrder overrides the default of AbsoluteActuatorNumber + 6, so actuator 3 sorts at 9 unless
  /// a subclass sets SortOrder.
  /// </summary>
  public int Order => SortOrder ?? DefaultOrder;
  public ActuatorRole Role { get; protected set; }
  public ActuatorType ActuatorType {
    get => ActuatorTypeProperty.Value;
    protected set => ActuatorTypeProperty.SetValue(value);
  }
  string IActuator.Name => DisplayName;
  public event EventHandler<ActuatorStateChangedEventArgs> StateChanged;
  /// <summary>
  /// Setting either value also starts the timer (true) or stops it and logs the duration (false).
  /// </summary>
  public bool ClosePending {
    get => _closePending;
    private set {
      _closePending = value;
      InvalidateTimer(value);
    }
  }

  /// <summary>
  /// Reading returns the localized resource text while the stored custom name is blank or equals a
  /// known default, otherwise the custom name.
  /// </summary>
  public string CloseVerb {
    get => ResolveVerb(CustomCloseNameProperty.Value, CloseVerbResourceKey);
    set => CustomCloseNameProperty.SetValue(value);
  }

  public bool IsClosed => State is VCGActuatorState.Close;
  public bool IsOpen => State is VCGActuatorState.Open;
  public bool OpenPending {
    get => _openPending;
    private set {
      _openPending = value;
      InvalidateTimer(value);
    }
  }

  public string OpenVerb {
    get => ResolveVerb(CustomOpenNameProperty.Value, OpenVerbResourceKey);
    set => CustomOpenNameProperty.SetValue(value);
  }

  protected string CloseVerbResourceKey { get; set; } = nameof(Resource.Close);
  protected string OpenVerbResourceKey { get; set; } = nameof(Resource.Open);

  /// <summary>
  /// The cultures whose resource texts count as defaults for the open and close verbs.
  /// </summary>
  static readonly CultureInfo[] SupportedCultures = {
    CultureInfo.InvariantCulture,
    CultureInfo.GetCultureInfo("en"),
    CultureInfo.GetCultureInfo("de"),
    CultureInfo.GetCultureInfo("es"),
    CultureInfo.GetCultureInfo("fr"),
    CultureInfo.GetCultureInfo("it"),
    CultureInfo.GetCultureInfo("pt"),
    CultureInfo.GetCultureInfo("zh-Hans"),
  };

  /// <summary>
  /// A stored verb is treated as unset when it is blank or matches the resource text of any
  /// supported culture. Such a value is then re-read in the current UI culture, so changing the
  /// language changes the verb. If that lookup returns null, the stored value comes back. A
  /// user-chosen name is returned unchanged.
  /// </summary>
  static string ResolveVerb(string stored, string resourceKey) {
    if (string.IsNullOrWhiteSpace(stored) || IsKnownDefault(stored, resourceKey)) {
      return Resource.ResourceManager.GetString(resourceKey, CultureInfo.CurrentUICulture) ?? stored;
    }

    return stored;
  }

  /// <summary>
  /// Uses an ordinal, case-sensitive comparison. Cultures with no text for the key are skipped.
  /// </summary>
  static bool IsKnownDefault(string value, string resourceKey) {
    foreach (var culture in SupportedCultures) {
      var localized = Resource.ResourceManager.GetString(resourceKey, culture);
      if (!string.IsNullOrEmpty(localized) &&
          string.Equals(value, localized, StringComparison.Ordinal)) {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Only Close and Open map to definite states. Transitional and fail states map to Unknown. A
  /// value outside the enum throws.
  /// </summary>
  ActuatorState IActuator.State {
    get {
      return State switch {
        VCGActuatorState.Unknown    => ActuatorState.Unknown,
        VCGActuatorState.Close      => ActuatorState.Closed,
        VCGActuatorState.Open       => ActuatorState.Open,
        VCGActuatorState.Closing    => ActuatorState.Unknown,
        VCGActuatorState.Opening    => ActuatorState.Unknown,
        VCGActuatorState.OpenFail   => ActuatorState.Unknown,
        VCGActuatorState.CloseFail  => ActuatorState.Unknown,
        _                           => throw new ArgumentOutOfRangeException()
      };
    }
  }

  /// <summary>
  /// The timeout is the configured close transition plus 500 ms, so 400 ms gives 900 ms. The
  /// pending flag must be set before Send so that a fast reply can clear it. Command byte 17 means
  /// close.
  /// </summary>
  public Task Close() {
    PendingCommandName = $"CLOSE {DisplayName}";
    ClosePending = true;
    Timeout = 500 + CloseTransitionTime;
    return Send(17);
  }

  /// <summary>
  /// Chooses the first leg from the current state: close first if the actuator is open, otherwise
  /// open first. The timeout covers the full cycle plus 500 ms. For example, 400 + 0 + 400 gives
  /// 1300 ms. Only OpenStateTime is sent with the command, cast to short and written as two
  /// little-endian bytes.
  /// </summary>
  public Task Cycle() {
    var cycleTime = CycleTime;
    PendingCommandName = $"Cycle {DisplayName} {cycleTime} ms";
    if (IsOpen) {
      ClosePending = true;
    } else {
      OpenPending = true;
    }

    CyclePending = true;

    Timeout = cycleTime + 500;

    return Send(18, (short) OpenStateTime);
  }

  /// <summary>
  /// Mirrors Close with command byte 16. A 400 ms open transition gives a 900 ms timeout.
  /// </summary>
  public Task Open() {
    PendingCommandName = $"OPEN {DisplayName}";
    OpenPending = true;
    Timeout = 500 + OpenTransitionTime;
    return Send(16);
  }

  /// <summary>
  /// Clears both flags through their setters, so a running timer is stopped and its duration
  /// logged.
  /// </summary>
  public void ResetPending() {
    OpenPending = false;
    ClosePending = false;
  }

  public int ModuleNumber { get; }
  public int AbsoluteActuatorNumber { get; }
  public bool IsUnipolar { get; set; }
  public bool CloseLimitSwitchActive { get; private set; }
  public int CloseTransitionTime => CloseTransitionTimeProperty.Value;
  public bool LimitSwitchOnClose => LimitSwitchOnCloseProperty.Value;
  public bool LimitSwitchOnOpen => LimitSwitchOnOpenProperty.Value;
  public bool OpenLimitSwitchActive { get; private set; }
  public int OpenTransitionTime => OpenTransitionTimeProperty.Value;
  public int RelativeModuleActuatorNumber { get; }

  /// <summary>
  /// The sum of the three configured times, used for the Cycle timeout and log text. With the Aux
  /// defaults this is 400 + 0 + 400 = 800 ms.
  /// </summary>
  public int CycleTime => OpenTransitionTime + OpenStateTime + CloseTransitionTime;

  public int OpenStateTime => OpenStateTimeProperty.Value;
  public event EventHandler CloseLimitSwitchChanged;
  public event EventHandler OpenLimitSwitchChanged;

  public Task Pulse(int drive, int end, int transitionTime) {
    throw new NotSupportedException();
  }

  public event EventHandler<LimitSwitchTimedOutEventArgs> LimitSwitchTimedOut;

  /// <summary>
  /// SDO requests go to the module node, whereas the constructor sets ReceiverNodeId to 0.
  /// </summary>
  protected override byte SdoReceiverNodeId => _moduleNodeId;

  /// <summary>
  /// Computes the numbering in order: relative number, then module number, then absolute number.
  /// PropertyNameSuffix is used by every setting name and is fixed from AbsoluteActuatorNumber the
  /// first time it is read. The validators and defaults passed here are the protected fields as
  /// they stand when this constructor runs.
  /// </summary>
  public ActuatorCommandsBase(short sdoIndex, int commandKey, T device, byte moduleNodeId, ILoggerFactory loggerFactory): 
      base(sdoIndex, commandKey, device, loggerFactory)  {

    _moduleNodeId = moduleNodeId;

    RelativeModuleActuatorNumber = Sdo.GetRelativeActuatorNumber(sdoIndex);
    ModuleNumber = Sdo.GetActuatorModuleNumber(sdoIndex, this._moduleNodeId);
    AbsoluteActuatorNumber = Sdo.GetAbsoluteActuatorNumber(ModuleNumber, RelativeModuleActuatorNumber);
    DefaultOrder = AbsoluteActuatorNumber + 6;
    ReceiverNodeId = 0;
    // Marks unipolar actuators. On module 0, every actuator except 1, 2 and 5 is unipolar, so 0.3
    // is unipolar and 0.2 is not. On any other module, actuators above 4 are unipolar, so 1.5 is
    // unipolar and 1.4 is not. The ActuatorTypePickList below receives this flag.
    switch (ModuleNumber) {
      case 0 when RelativeModuleActuatorNumber is not (1 or 2 or 5):
      case not 0 when RelativeModuleActuatorNumber > 4:
        IsUnipolar = true;
        break;
    }

    Name = $"actuator {ModuleNumber}.{RelativeModuleActuatorNumber}";

    ActuatorTypeProperty = RegisterSetting(Sdo.ActuatorSettings.ActuatorType, "ActuatorType" + PropertyNameSuffix
                                                              , Resource.ActuatorTypePropertyDescription
                                                              , Resource.ActuatorType_Description, PropertyGroup
                                                              , formatter: new ActuatorTypePickList(IsUnipolar)
                                                              , defaultValue: ActuatorType.None);

    OpenTransitionTimeProperty = RegisterSetting(Sdo.ActuatorSettings.OpenTransitionTime, "OpenTransitionTime" + PropertyNameSuffix
                                                              , Resource.OpenTransitionTimePropertyDescription
                                                              , Resource.OpenTransitionTime_Description, PropertyGroup, advanced: TransitionSettingsIsAdvanced()
                                                              , validator: _openTransitionValidator
                                                              , units: VCGProperties.Milliseconds
                                                              , defaultValue: _openTransitionTimeDefault);

    CloseTransitionTimeProperty = RegisterSetting(Sdo.ActuatorSettings.CloseTransitionTime, "CloseTransitionTime" + PropertyNameSuffix
                                                              , Resource.CloseTransitionTimePropertyDescription
                                                              , Resource.CloseTransitionTime_Description, PropertyGroup, advanced: TransitionSettingsIsAdvanced()
                                                              , validator: _closeTransitionValidator
                                                              , units: VCGProperties.Milliseconds
                                                              , defaultValue: _closeTransitionTimeDefault);

    OpenStateTimeProperty = RegisterSetting(Sdo.ActuatorSettings.OpenStateTime, "OpenStateTime" + PropertyNameSuffix
                                                              , Resource.OpenStateTimePropertyDescription
                                                              , string.Format(Resource.OpenStateTime_Description, Resource.ActuatorLowerCase)
                                                              , PropertyGroup, advanced: OpenStateIsAdvanced()
                                                              , validator: _openStateValidator
                                                              , units: VCGProperties.Milliseconds
                                                              , defaultValue: _openStateTimeDefault);

    LimitSwitchOnCloseProperty = RegisterSetting<bool>(Sdo.ActuatorSettings.LimitSwitchOnClose, "LimitSwitchOnClose" + PropertyNameSuffix
                                                              , Resource.LimitSwitchOnClosePropertyDescription
                                                              , Resource.LimitSwitchOnClose_Description, PropertyGroup
                                                              , formatter: new BooleanValueFormatter());

    LimitSwitchOnOpenProperty = RegisterSetting<bool>(Sdo.ActuatorSettings.LimitSwitchOnOpen, "LimitSwitchOnOpen" + PropertyNameSuffix
                                                              , Resource.LimitSwitchOnOpenPropertyDescription
                                                              , Resource.LimitSwitchOnOpen_Description, PropertyGroup
                                                              , formatter: new BooleanValueFormatter());

    // The auxiliary display name serves as the default custom name and is filled into each label
    // format.
    var aux = this.GetAuxDisplayName();

    // The custom names have no SDO sub-index and use NoOp command results, so they live only on
    // the host and never go to the module.
    CustomNameProperty = PropertyContainer.RegisterProperty(new DeviceSetting<string>(
      "CustomNameProperty" + PropertyNameSuffix, string.Format(Resource.ActuatorSettings_Name, aux), Resource.ActuatorSettings_NameDescription, PropertyGroup,
      DeviceCommandResult.NoOp,
      DeviceCommandResult.NoOp,
      false,
      formatter: new TextValueFormatter(),
      defaultValue: aux));

    CustomOpenNameProperty = PropertyContainer.RegisterProperty(new DeviceSetting<string>(
      "CustomOpenNameProperty" + PropertyNameSuffix, string.Format(Resource.ActuatorSettings_OpenStateName, aux), Resource.ActuatorSettings_OpenStateNameDescription, PropertyGroup,
      DeviceCommandResult.NoOp,
      DeviceCommandResult.NoOp,
      false,
      formatter: new TextValueFormatter()));

    CustomCloseNameProperty = PropertyContainer.RegisterProperty(new DeviceSetting<string>(
      "CustomCloseNameProperty" + PropertyNameSuffix, string.Format(Resource.ActuatorSettings_CloseStateName, aux), Resource.ActuatorSettings_CloseStateNameDescription, PropertyGroup,
      DeviceCommandResult.NoOp,
      DeviceCommandResult.NoOp,
      false,
      formatter: new TextValueFormatter()));

    _stateProperty = new DeviceProperty<VCGActuatorState>("State"
      , Properties.Resources.ActuatorCommands_ActuatorCommands_State
      , null
      , false
      , defaultValue: VCGActuatorState.Unknown);

    // The predicate ignores its argument and reads State. It returns true only for OpenFail and
    // CloseFail.
    AddTimeoutDependency(_stateProperty, state => { return State is VCGActuatorState.CloseFail or VCGActuatorState.OpenFail; });
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Role-specific overrides run first, so the later InvalidateSettings registers settings with the
  /// updated validators.
  /// </summary>
  public virtual async Task Initialize() {
    await OverrideActuatorSettings();
    await InvalidateSettings();
  }

  /// <summary>
  /// The base class handles the frame first. After that, only unhandled TPDO4 frames from a node
  /// with high nibble 0x30 and Index 10, or from one with high nibble 0x40 and Index 1, pass on.
  /// </summary>
  public override async ValueTask ProcessReply(CanDataReceivedEventArgs args) {
    await base.ProcessReply(args);

    if (args.Handled || args.Data.PacketType != PacketType.Tpdo4 ||
        !((args.Data.Sender & 0xF0) == 0x30 || (args.Data.Sender & 0xF0) == 0x40) || 
        (!((args.Data.Sender & 0xF0) == 0x30) || args.Data.Index != 10) && (!((args.Data.Sender & 0xF0) == 0x40) || args.Data.Index != 1)) {
      return;
    }

    // A frame from another node is used only when it comes from a 0x40 node and this actuator sits
    // on a 0x30 node. That frame only records _interceptedState and touches no other state.
    if (args.Data.Sender != this._moduleNodeId) {
      if ((args.Data.Sender & 0xF0) == 0x30) {
        return;
      }

      var isDoseModule = (this._moduleNodeId & 0xF0) == 0x30;

      if (isDoseModule) {
        ProcessActuatorModuleData(args);
      }

      return;
    }

    var data = args.Data.Data;

    // The two frame layouts differ by one byte. From 0x30 nodes: data[1] is the module, data[2]
    // the actuator, data[3] the state and data[4] the limit bits. From 0x40 nodes, the module is
    // implied and data[1], data[2] and data[3] hold actuator, state and bits.
    var actuatorOffset = 0x30 == (args.Data.Sender & 0xF0) ? 2 : 1;
    var stateIndex = 0x30 == (args.Data.Sender & 0xF0) ? 3 : 2;
    var closeAndOpenDetails = 0x30 == (args.Data.Sender & 0xF0) ? 4 : 3;

    var index = 0x30 == (args.Data.Sender & 0xF0) ? data[1] : ModuleNumber;
    var subIndex = data[actuatorOffset];

    if (index != ModuleNumber || subIndex != RelativeModuleActuatorNumber) {
      return;
    }

    var state = (VCGActuatorState) data[stateIndex];

    // Bit 0 of the details byte is the open limit switch and bit 1 the close limit switch.
    var openLimitSwitchActive = Convert.ToBoolean(data[closeAndOpenDetails].IsBitSet(0));
    var closeLimitSwitchActive = Convert.ToBoolean(data[closeAndOpenDetails].IsBitSet(1));

    // Marked handled once the actuator matches, so other handlers for the same frame can skip it.
    args.Handled = true;

    // State is stored before InvalidatePendingCommands runs, so a command completed there already
    // sees the new state.
    var fromState = State;
    var stateChanged = state != fromState;
    if (stateChanged) {
      State = state;
    }

    await InvalidatePendingCommands(state);

    // The valve module is back online.
    if (state != VCGActuatorState.Unknown) {
      if (!IsConnected) {
        Logger.LogDebug("{Name}({DisplayName}) is connected", Name, DisplayName);
        await UpdateIsConnected(true);
      }
    }

    // If something changed, update all the properties
    if (stateChanged || openLimitSwitchActive != OpenLimitSwitchActive || closeLimitSwitchActive != CloseLimitSwitchActive) {
      ValidateStateChange(openLimitSwitchActive, state, closeLimitSwitchActive);

      // If the state changed then notify the client
      if (stateChanged) {
        // A fail state raises a device warning only on the transition into it, not on repeated
        // frames with the same state.
        if (state == VCGActuatorState.OpenFail) {
          Device.NotifyWarningOccurred(new WarningEventArgs(string.Format(Resource.OpenLimitSwitchTimeoutFormat, DisplayName), Resource.LimitSwitchTimeout,
                                                            WarningCodes.LimitSwitchTimeout));
        } else if (state == VCGActuatorState.CloseFail) {
          Device.NotifyWarningOccurred(new WarningEventArgs(string.Format(Resource.CloseLimitSwitchTimeoutFormat, DisplayName), Resource.LimitSwitchTimeout,
                                                            WarningCodes.LimitSwitchTimeout));
        }

        Logger.LogInformation("{Name}({DisplayName}) changed from {FromState} to {ToState}", Name, DisplayName, fromState, state);
        // Both events fire with the new state. StateChanged carries the state mapped to
        // IActuator.State.
        RaiseVcgActuatorStateChange(State, fromState);
        RaiseStateChanged(new ActuatorStateChangedEventArgs(((IActuator) this).State, null));
      }

      // If the open limit switch changed, notify the client.
      if (openLimitSwitchActive != OpenLimitSwitchActive) {
        Logger.LogInformation("{Name} open limit switch {ToState}", Name, openLimitSwitchActive ? "activated" : "deactivated");
        OpenLimitSwitchActive = openLimitSwitchActive;
        RaiseOpenLimitSwitchChanged();
      }

      // If the close limit switch changed, notify the client.
      if (closeLimitSwitchActive != CloseLimitSwitchActive) {
        Logger.LogInformation("{Name} close limit switch {ToState}", Name, closeLimitSwitchActive ? "activated" : "deactivated");
        CloseLimitSwitchActive = closeLimitSwitchActive;
        RaiseCloseLimitSwitchChanged();
      }
    }
  }

  /// <summary>
  /// Does nothing if the status is unchanged. Otherwise UpdateIsConnected refreshes the settings
  /// and raises IsConnectedChanged, and InvalidateSettings then runs once more.
  /// </summary>
  public virtual async Task InvalidateConnected(bool isConnected) {
    if (IsConnected != isConnected) {
      await UpdateIsConnected(isConnected);
      await InvalidateSettings();
      Logger.LogDebug("Updated {DisplayName}({Name}) connection status to: {CheckValue}", DisplayName, Name, IsConnected);
    }
  }

  /// <summary>
  /// The open and close names go back to their setting defaults. When that default is blank, the
  /// verbs fall back to the localized resource text through ResolveVerb.
  /// </summary>
  public void RestoreDefaultActuatorName() {
    CustomNameProperty.SetValue(GetDefaultDisplayName());
    CustomOpenNameProperty.SetValue(CustomOpenNameProperty.DefaultValue);
    CustomCloseNameProperty.SetValue(CustomCloseNameProperty.DefaultValue);
  }

  /// <summary>
  /// Clears CyclePending on any failure. A failure such as a timeout is dropped when the pending
  /// direction matches the final state last seen from another module. For example, ClosePending
  /// with an intercepted Close completes without error.
  /// </summary>
  protected override async ValueTask CompleteCommand(Exception ex, bool synchronous = false) {
    if (ex is not null) {
      Logger.LogWarning("Aborting cycle command because of failure: {Exception}", ex.Message);
      CyclePending = false;
      if (ClosePending && _interceptedState == VCGActuatorState.Close || OpenPending && _interceptedState == VCGActuatorState.Open) {
        Logger.LogWarning(ex, "Suppressing actuator command timeout because final state was received from actuator module.");
        ex = null;
      }
    }

    // The flags are cleared only while a command is still pending. Clearing a flag stops the timer
    // and logs how long the move took.
    if (IsPending) {
      ClosePending = false;
      OpenPending = false;
    }

    await base.CompleteCommand(ex, synchronous);
  }

  /// <summary>
  /// Sets IsConnected directly, so IsConnectedChanged is not raised. Settings are removed from the
  /// display and then the properties from the container.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    if (disposing) {
      IsConnected = false;
      UnregisterSettings();
      UnregisterProperties();
    }
  }

  protected virtual string GetDefaultDisplayName() {
    return this.GetAuxDisplayName();
  }

  /// <summary>
  /// The settings are always removed first. They return only while connected, along with the custom
  /// name settings.
  /// </summary>
  protected virtual Task InvalidateSettings() {
    UnregisterSettings();

    if (!IsConnected) {
      return Task.CompletedTask;
    }

    ReregisterSettings(true);
    return Task.CompletedTask;
  }

  protected void OverrideOpenStateTimeDescriptionActuatorName(string actuatorName) {
    OpenStateTimeProperty.Description = string.Format(Resource.OpenStateTime_Description, actuatorName);
  }

  protected virtual bool OpenStateIsAdvanced() {
    return false;
  }

  /// <summary>
  /// The base version only applies the current Role again through SetRole. For the Aux role, that
  /// installs the Aux validators and defaults.
  /// </summary>
  protected virtual Task OverrideActuatorSettings() {
    return SetRole(Role);
  }

  /// <summary>
  /// The Aux role allows 1–30000 ms for transitions and 0–30000 ms for the open state, in steps of
  /// 100. Default transitions are 400 ms with no open hold.
  /// </summary>
  protected virtual void OverrideAuxRangeChecks() {
    _openTransitionValidator = new NumericPropertyValueValidator(1, 30000) {IncrementSize = 100};
    _openStateValidator = new NumericPropertyValueValidator(0, 30000) {IncrementSize = 100};
    _closeTransitionValidator = new NumericPropertyValueValidator(1, 30000) {IncrementSize = 100};
    _openStateTimeDefault  = 0;
    _openTransitionTimeDefault = 400;
    _closeTransitionTimeDefault = 400;
  }

  /// <summary>
  /// Matches the reply to this actuator by the actuator number derived from the SDO index. The
  /// sub-index chooses the setting. Each value is a little-endian Int32 read from offset 0.
  /// </summary>
  protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args) {
    var canData = args.Data;
    var absoluteActuatorNumber = Sdo.GetActuatorNumberFromSdoIndex(canData.Index, this._moduleNodeId);
    if (absoluteActuatorNumber != AbsoluteActuatorNumber) {
      return;
    }

    args.Handled = true;
    var actSetting = (Sdo.ActuatorSettings) canData.SubIndex;
    switch (actSetting) {
      case VCG.Sdo.ActuatorSettings.OpenTransitionTime:
        await OpenTransitionTimeProperty.TrySetValueAsync(
          EndianAwareBitConverter.ToInt32(canData.Data, 0, Endianness.LittleEndian))
                                        .ConfigureAwait(false);
        break;
      case VCG.Sdo.ActuatorSettings.CloseTransitionTime:
        await CloseTransitionTimeProperty.TrySetValueAsync(
          EndianAwareBitConverter.ToInt32(canData.Data, 0, Endianness.LittleEndian))
                                          .ConfigureAwait(false);
        break;
      // Any value of 1 or more means the limit switch is enabled. Zero and negative values mean it
      // is disabled.
      case VCG.Sdo.ActuatorSettings.LimitSwitchOnClose:
        await LimitSwitchOnCloseProperty.TrySetValueAsync(
          EndianAwareBitConverter.ToInt32(canData.Data, 0, Endianness.LittleEndian) >= 1).ConfigureAwait(false);
        break;
      case VCG.Sdo.ActuatorSettings.LimitSwitchOnOpen:
        await LimitSwitchOnOpenProperty.TrySetValueAsync(
          EndianAwareBitConverter.ToInt32(canData.Data, 0, Endianness.LittleEndian) >= 1).ConfigureAwait(false);
        break;
      case VCG.Sdo.ActuatorSettings.ActuatorType:
        // Codes 0–4 map to the known types. Any other code keeps the current ActuatorType, so an
        // unknown code leaves the setting as it was.
        var actuatorType = EndianAwareBitConverter.ToInt32(canData.Data, 0, Endianness.LittleEndian) switch {
          0 => ActuatorType.None,
          1 => ActuatorType.Pneumatic,
          2 => ActuatorType.ReversePnuematic,
          3 => ActuatorType.Dual,
          4 => ActuatorType.Electromechanical,
          _ => ActuatorType
        };
        ActuatorType = actuatorType;

        break;
      case VCG.Sdo.ActuatorSettings.OpenStateTime:
        await OpenStateTimeProperty.TrySetValueAsync(
          EndianAwareBitConverter.ToInt32(canData.Data, 0, Endianness.LittleEndian))
                                    .ConfigureAwait(false);
        break;
      // An unknown sub-index fails the pending command. CompleteCommand still runs afterwards.
      default:
        if (IsPending) {
          await FailCommand(new DeviceCommandException("Invalid Actuator SDO sub-index"));
        }

        break;
    }

    // CompleteCommand runs for every matched reply, whether or not a command was pending.
    if (!IsPending) {
      Logger.LogWarning("Incoming actuator reply had no pending command");
    }

    await CompleteCommand();
  }

  protected virtual void RaiseCloseLimitSwitchChanged() {
    CloseLimitSwitchChanged?.Invoke(this, EventArgs.Empty);
  }

  protected virtual void RaiseLimitSwitchTimedOut(LimitSwitchTimedOutEventArgs e) {
    LimitSwitchTimedOut?.Invoke(this, e);
  }

  protected virtual void RaiseOpenLimitSwitchChanged() {
    OpenLimitSwitchChanged?.Invoke(this, EventArgs.Empty);
  }

  protected virtual void RaiseStateChanged(ActuatorStateChangedEventArgs e) {
    StateChanged?.Invoke(this, e);
  }

  protected virtual void RaiseVcgActuatorStateChange(VCGActuatorState currentState, VCGActuatorState previousState) {
    VcgActuatorStateChanged?.Invoke(this, new (currentState, previousState));
  }

  public event EventHandler<ValueChangedEventArgs<VCGActuatorState>> VcgActuatorStateChanged;

  /// <summary>
  /// Builds a new property group on each call, so the current Order and DisplayName are used. Each
  /// setting is registered only if missing, which makes repeated calls harmless. A null validator
  /// field falls back to 0–60000 ms in steps of 100.
  /// </summary>
  protected void ReregisterSettings(bool includeCustomProps) {
    PropertyGroup = new DevicePropertyGrouping("Actuator", Name, 0, Order) {
      CategoryDisplayName = Resource.Actuator,
      GroupDisplayName = DisplayName
    };

    if (!PropertyContainer.HasSetting(OpenStateTimeProperty)) {
      OpenStateTimeProperty.Advanced = OpenStateIsAdvanced();
      PropertyContainer.RegisterSetting(OpenStateTimeProperty, PropertyGroup);
    }

    if (!PropertyContainer.HasSetting(OpenTransitionTimeProperty)) {
      OpenTransitionTimeProperty.Advanced = TransitionSettingsIsAdvanced();
      PropertyContainer.RegisterSetting(OpenTransitionTimeProperty, PropertyGroup);
    }

    if (!PropertyContainer.HasSetting(CloseTransitionTimeProperty)) {
      CloseTransitionTimeProperty.Advanced = TransitionSettingsIsAdvanced();
      PropertyContainer.RegisterSetting(CloseTransitionTimeProperty, PropertyGroup);
    }

    if (!PropertyContainer.HasSetting(ActuatorTypeProperty)) {
      PropertyContainer.RegisterSetting(ActuatorTypeProperty, PropertyGroup);
    }

    if (!PropertyContainer.HasSetting(LimitSwitchOnCloseProperty)) {
      PropertyContainer.RegisterSetting(LimitSwitchOnCloseProperty, PropertyGroup);
    }

    if (!PropertyContainer.HasSetting(LimitSwitchOnOpenProperty)) {
      PropertyContainer.RegisterSetting(LimitSwitchOnOpenProperty, PropertyGroup);
    }

    if (OpenStateTimeProperty != null) {
      OpenStateTimeProperty.Validator = _openStateValidator ?? new NumericPropertyValueValidator(0, 60000) {IncrementSize = 100};
    }

    if (OpenTransitionTimeProperty != null) {
      OpenTransitionTimeProperty.Validator = _openTransitionValidator ?? new NumericPropertyValueValidator(0, 60000) {IncrementSize = 100};
    }

    if (CloseTransitionTimeProperty != null) {
      CloseTransitionTimeProperty.Validator = _closeTransitionValidator ?? new NumericPropertyValueValidator(0, 60000) {IncrementSize = 100};
    }

    if (includeCustomProps) {
      if (!PropertyContainer.HasSetting(CustomNameProperty)) {
        PropertyContainer.RegisterSetting(CustomNameProperty, PropertyGroup);
      }

      if (!PropertyContainer.HasSetting(CustomOpenNameProperty)) {
        PropertyContainer.RegisterSetting(CustomOpenNameProperty, PropertyGroup);
      }

      if (!PropertyContainer.HasSetting(CustomCloseNameProperty)) {
        PropertyContainer.RegisterSetting(CustomCloseNameProperty, PropertyGroup);
      }
    }
  }

  protected virtual bool TransitionSettingsIsAdvanced() {
    return false;
  }

  /// <summary>
  /// Skips the work while PropertyGroup is null, which is the case until ReregisterSettings has run
  /// once, unless a subclass has set it.
  /// </summary>
  protected void UnregisterSettings() {
    if (PropertyGroup != null) {
      PropertyContainer.UnregisterSetting(OpenStateTimeProperty);
      PropertyContainer.UnregisterSetting(OpenTransitionTimeProperty);
      PropertyContainer.UnregisterSetting(CloseTransitionTimeProperty);
      PropertyContainer.UnregisterSetting(ActuatorTypeProperty);
      PropertyContainer.UnregisterSetting(LimitSwitchOnCloseProperty);
      PropertyContainer.UnregisterSetting(LimitSwitchOnOpenProperty);
      PropertyContainer.UnregisterSetting(CustomNameProperty);
      PropertyContainer.UnregisterSetting(CustomOpenNameProperty);
      PropertyContainer.UnregisterSetting(CustomCloseNameProperty);
    }
  }

  /// <summary>
  /// Installs the Aux ranges only when the role is Aux. The change is logged only when a defined
  /// earlier role differs from the new one. Role is assigned last, so the comparison sees the old
  /// value.
  /// </summary>
  public virtual Task SetRole(ActuatorRole role) {
    var oldDisplayName = DisplayName;
    if(role == ActuatorRole.Aux) {
      OverrideAuxRangeChecks();
    }

    if (Role != role && Role != ActuatorRole.Undefined) {
      Logger.LogInformation("Changed {Name} role from {Role} ({OldDisplayName}) to {NewRole} ({DisplayName})", 
                             Name, Role, oldDisplayName, role, DisplayName);
    }
    Role = role;
    return Task.CompletedTask;
  }

  /// <summary>
  /// Raises IsConnectedChanged only on a real change. InvalidateSettings runs first, so handlers
  /// already see the updated settings.
  /// </summary>
  protected async Task UpdateIsConnected(bool isConnected) {
    if (IsConnected == isConnected) {
      return;
    }

    IsConnected = isConnected;
    await InvalidateSettings();
    await IsConnectedChanged.InvokeAsync(this, null);
  }

  /// <summary>
  /// A cycle is handled in two legs. When the first leg's direction reaches its final state, the
  /// flags flip to the opposite direction and CyclePending is cleared. The command then completes
  /// when that second leg reaches its final state. A packet in any other state (for example
  /// Opening) leaves the first leg pending.
  /// </summary>
  private async Task InvalidatePendingCommands(VCGActuatorState state) {
    // The Open branch comes first, so with both flags set only the open leg is checked. For a
    // cycle from closed, Open pending arrives with CyclePending. An Open frame clears OpenPending
    // and sets ClosePending. A later Close frame clears ClosePending and completes the command.
    if (OpenPending || ClosePending || CyclePending) {
      if (OpenPending) {
        if (state == VCGActuatorState.Open) {
          OpenPending = false;
        }

        // A plain open completes only once the Open state arrives. While a cycle is pending, the
        // Open state completes nothing and instead switches to the close leg.
        if (!CyclePending && !OpenPending) {
          await CompleteCommand();
        } else if (CyclePending && !OpenPending) {
          ClosePending = true;
          CyclePending = false;
        }
      } else if (ClosePending) {
        if (state == VCGActuatorState.Close) {
          ClosePending = false;
        }

        if (!CyclePending && !ClosePending) {
          await CompleteCommand();
        } else if (CyclePending && !ClosePending) {
          OpenPending = true;
          CyclePending = false;
        }
      } else {
        Logger.LogError("Cycle pending should not be set without the corresponding open or close pending");
      }
    }
  }

  /// <summary>
  /// CallerMemberName gives the calling property name, so "OpenPending" is logged as "Open". The
  /// duration is logged only if the timer is running. Clearing a flag twice logs once.
  /// </summary>
  private void InvalidateTimer(bool value, [CallerMemberName] string name = null) {
    if (value) {
      _timer.Restart();
    } else {
      if (_timer.IsRunning) {
        _timer.Stop();
        Logger.LogDebug("It took {Elapsed} ms to {Action} '{DeviceDisplayName}' ({VcgActuatorName})", _timer.ElapsedMilliseconds, name?.Replace("Pending",  string.Empty) ?? "actuate", DisplayName, Name);
      }
    }
  }

  /// <summary>
  /// The module number is the sender's low nibble plus one, so sender 0x42 gives module 3. data[1]
  /// is the actuator and data[2] its state.
  /// </summary>
  private void ProcessActuatorModuleData(CanDataReceivedEventArgs args) {
    var moduleNumber = (args.Data.Sender & 0x0f) + 1;
    var actuatorNumber = args.Data.Data[1];
    if (moduleNumber != ModuleNumber || actuatorNumber != RelativeModuleActuatorNumber) {
      return;
    }

    _interceptedState = (VCGActuatorState) args.Data.Data[2];
  }

  /// <summary>
  /// The frame is the command byte, the actuator number and, for a cycle, two little-endian bytes.
  /// Modules with high nibble 0x30 are addressed by absolute number, others by the number within
  /// the module. Cycle with an open state time of 1000 sends {18, n, 0xE8, 0x03}.
  /// </summary>
  private async Task Send(byte pdoSubIndex, short? cycleTime = null) {
    var isDoseModule = (this._moduleNodeId & 0xF0) == 0x30;
    var actuatorNumber = isDoseModule ? AbsoluteActuatorNumber : RelativeModuleActuatorNumber;
    var buffer = new List<byte> {pdoSubIndex, (byte) actuatorNumber};
    if (cycleTime.HasValue) {
      buffer.AddRange(EndianAwareBitConverter.GetBytes(cycleTime.Value, Endianness.LittleEndian));
    }

    var canData = CanData.CreateRpdo2Data(buffer.ToArray(), this._moduleNodeId);
    await Send(false, CanCommandType.Normal, canData);
  }

  private void UnregisterProperties() {
    PropertyContainer.UnregisterProperty(OpenStateTimeProperty);
    PropertyContainer.UnregisterProperty(OpenTransitionTimeProperty);
    PropertyContainer.UnregisterProperty(CloseTransitionTimeProperty);
    PropertyContainer.UnregisterProperty(ActuatorTypeProperty);
    PropertyContainer.UnregisterProperty(LimitSwitchOnCloseProperty);
    PropertyContainer.UnregisterProperty(LimitSwitchOnOpenProperty);
    PropertyContainer.UnregisterProperty(CustomNameProperty);
    PropertyContainer.UnregisterProperty(CustomOpenNameProperty);
    PropertyContainer.UnregisterProperty(CustomCloseNameProperty);
  }

  /// <summary>
  /// Only logs. It compares reported states with the limit switch bits and the enabled limit
  /// settings, and changes no state.
  /// </summary>
  private void ValidateStateChange(bool openLimitSwitchActive, VCGActuatorState state, bool closeLimitSwitchActive) {
    if (openLimitSwitchActive && state == VCGActuatorState.Close) {
      Logger.LogWarning("Actuator '{Name}' limit switch was open but current state was {State}", Name, state);
    }

    if (closeLimitSwitchActive && state == VCGActuatorState.Open) {
      Logger.LogWarning("Actuator '{Name}' limit switch was closed but current state was {State}", Name, state);
    }

    if (openLimitSwitchActive && !LimitSwitchOnOpen) {
      Logger.LogDebug("WARN Actuator '{Name}' signaled limit switch open, but open limit switch was disabled", Name);
    }

    if (closeLimitSwitchActive && !LimitSwitchOnClose) {
      Logger.LogDebug("WARN Actuator '{Name}' signaled limit switch close, but close limit switch was disabled", Name);
    }

    if (LimitSwitchOnClose && state == VCGActuatorState.Close && !closeLimitSwitchActive) {
      Logger.LogDebug("WARN Actuator {DisplayName}({Name}) close limit switch is not active but the actuator state is closed", DisplayName, Name);
    }

    if (LimitSwitchOnOpen && state == VCGActuatorState.Open && !openLimitSwitchActive) {
      Logger.LogDebug("WARN Actuator {DisplayName}({Name}) open limit switch is not active but the actuator state is open", DisplayName, Name);
    }

    if (state == VCGActuatorState.Opening && OpenPending) {
      Logger.LogInformation("'{DisplayName}'({Name}) is opening", DisplayName, Name);
    }

    if (state == VCGActuatorState.Closing && ClosePending) {
      Logger.LogInformation("'{DisplayName}'({Name}) is closing", DisplayName, Name);
    }
  }
}
