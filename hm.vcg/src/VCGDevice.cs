/*
 * Abstract base for a grain-measuring device that reaches its hardware over CAN through a command
 * processor and a set of VCG commands. The constructor registers the device settings and
 * subscribes the CAN transport setting, so the serial port provider gets its preferred transport
 * at once and again on each change. CAN errors reported through ProcessCanError become warnings, a
 * single disconnection, or re-enabling after a serial reconnect, tracked by the
 * _awaitingReconnection flag. Glean mode, plot and cycle values, firmware installers and the
 * tare-in-progress state are all reached through VcgCommands, the GrainMeasurementAggregator or
 * hooks that derived classes supply. Disposing the device ends the transport subscription.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.CAN;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using Microsoft.Extensions.Logging;
using DevicePropertyValueReceivedEventArgs = ELBELIA.Devices.DeviceProperties.DevicePropertyValueReceivedEventArgs;

namespace ELBELIA.Devices.VCG
{
	public abstract partial class VCGDevice : PlotCollector, IVCGDevice, IGrainMeasurer
	{
		protected const string IgnoreErrors = "__Ignore";
		private const int ModulePingTimeout = 2000;
		public const string SettingsFolderName = "Settings";
		/// <summary>
		/// Holds the CAN transport subscription made in the constructor. Both dispose paths release
		/// it.
		/// </summary>
		private readonly CompositeDisposable _disposables = new CompositeDisposable();
		private readonly VcgSerialPortProvider _serialPortProvider;
		private readonly ConcurrentDictionary<TareType, TareWarningDebounce> _tareWarningDebounce;
		private readonly ITimerProvider _timerProvider;
		/// <summary>
		/// Keyed by byte and empty until a derived class fills it. ActuatorModules builds a new
		/// list from its values on each read.
		/// </summary>
		private ImmutableDictionary<byte, VCGHardwareModule> _actuatorModules;
		/// <summary>
		/// Set once a recoverable disconnection has been raised and cleared when SerialReconnect
		/// re-enables the device. While it is set, ProcessCanError drops every error except
		/// SerialReconnect, so a burst of failures yields one disconnection event.
		/// </summary>
		private bool _awaitingReconnection;
		/// <summary>
		/// Read and written only through Interlocked, so plot counting stays atomic across threads.
		/// </summary>
		private int _currentPlot;
		private IVcgCommands _vcgCommands;

		protected VCGDevice(String configRoot, String deviceRoot, INamedSerialPortProvider serialPortProvider, ITimerProvider timerProvider, IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory, String name) : base(scriptRunner, loggerFactory)
		{
			Weight = VCGProperties.Weight;
			_tareWarningDebounce = new ConcurrentDictionary<TareType, TareWarningDebounce>();
			_actuatorModules = ImmutableDictionary<byte, VCGHardwareModule>.Empty;
			IgnoredVcgErrors = new List<VcgErrors>();
			PendingUserErrors = new List<ErrorEventArgs>();
			PendingVcgErrors = new List<VcgErrors>();
			// Taken from the executing assembly's informational version attribute. First() throws
			// InvalidOperationException if the assembly has no such attribute.
			Version = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).Cast<AssemblyInformationalVersionAttribute>().First().InformationalVersion;
			_timerProvider = timerProvider ?? throw new ArgumentNullException(nameof(timerProvider));
			Name = name;
			ConfigurationRoot = configRoot;
			DeviceRoot = deviceRoot;
			GrainMeasurementAggregator = new H2MeasurementAggregator(this, LoggerFactory);
			RegisterSetting<bool>(nameof(SkipModuleValidation));
			RegisterSetting<bool>(nameof(SkipFirmwareValidation));
			RegisterSetting<bool>("SkipInitialization");
			RegisterSetting<bool>("SkipSettingsRefresh");
			// The setting must exist before the subscription below reads its Value and hooks
			// ValueReceived.
			CanCommunicationTransportSetting = RegisterSetting<CanCommunicationTransport>("CanCommunicationTransport", Resource.CanCommunicationTransport_DisplayName, Resource.CanCommunicationTransport_Description, VCGPropertyGroups.SystemSettings, validator: new ELBELIA.Devices.DeviceProperties.EnumValidator<CanCommunicationTransport>(), formatter: new ELBELIA.Devices.DeviceProperties.EnumPickListValueFormatter<CanCommunicationTransport>(t => t.GetDisplayName()));
			_serialPortProvider = new VcgSerialPortProvider(serialPortProvider, loggerFactory.CreateLogger<VcgSerialPortProvider>());
			// StartWith pushes the setting's current value right away, so the provider has a
			// preferred transport before any event arrives. Each later ValueReceived is unboxed to
			// the enum and replaces it.
			_disposables.Add(Observable.FromEventPattern<DevicePropertyValueReceivedEventArgs>(
					h => CanCommunicationTransportSetting.ValueReceived += h,
					h => CanCommunicationTransportSetting.ValueReceived -= h)
				.Select(v => (CanCommunicationTransport) v.EventArgs.Value)
				.StartWith(CanCommunicationTransportSetting.Value)
				.Subscribe(v =>
				{
					_serialPortProvider.PreferredTransport = v;
				}));
		}

		public ICanPort CanPortImplementation { get; set; }

		public Int32 CurrentSubCycle { get; private set; }

		public Int32 CurrentVCGCycle { get; private set; }

		public virtual DeviceProperty<Int32> CycleTime { get; protected set; }
		protected ManagedDeviceChangeNotifier DeviceChangeListener { get; private set; }
		public DspTiltSettingsModule DspTiltSettingsModule { get; protected set; }
		public H2MeasurementAggregator GrainMeasurementAggregator { get; protected set; }
		/// <summary>
		/// Reads through VcgCommands, so the commands must be assigned before this is used.
		/// </summary>
		public NodeState NodeState => VcgCommands.Heartbeat.NodeState;

		public virtual Boolean SkipFirmwareValidation
		{
			get => GetValue<Boolean>();
			set => SetValue(value);
		}

		/// <summary>
		/// Sits in the same folder as SettingsFilepath with an extra extension.
		/// </summary>
		public virtual String TempSettingsFilepath => Path.Combine(SettingsRoot, "H2Settings.xml.sdw");

		protected internal virtual IVCGCommandProcessor CommandProcessor { get; set; }

		/// <summary>
		/// The 'as' cast gives null when VcgCommands is set to something other than a
		/// VCGCommandRegistry.
		/// </summary>
		protected internal virtual VCGCommandRegistry CommandRegistry => VcgCommands as VCGCommandRegistry;

		protected internal Int32 CurrentPlot
		{
			// CompareExchange with 0 and 0 only ever swaps 0 for 0, so it acts as an atomic read
			// that leaves the value unchanged.
			get => Interlocked.CompareExchange(ref _currentPlot, 0, 0);
			protected set => Interlocked.Exchange(ref _currentPlot, value);
		}

		protected void IncrementCurrentPlot()
		{
			Interlocked.Increment(ref this._currentPlot);
		}

		protected void DecrementCurrentPlot()
		{
			Interlocked.Decrement(ref this._currentPlot);
		}

		protected internal DeviceProperty<Double> Weight { get; }
		protected List<VcgErrors> IgnoredVcgErrors { get; }
		protected Boolean? LastSaveResult { get; set; }
		protected List<ErrorEventArgs> PendingUserErrors { get; }
		protected List<VcgErrors> PendingVcgErrors { get; }

		public DeviceSetting<CanCommunicationTransport> CanCommunicationTransportSetting { get; set; }

		public Boolean SkipModuleValidation
		{
			get => GetValue<Boolean>();
			set => SetValue(value);
		}

		#region IVCGModule implementation

		public ICanPort CanPort => CanPortImplementation;

		public Task ResetSettings()
		{
			Log.SendingFactoryReset(Logger);
			// The returned task completes when the factory reset command has been sent.
			return VcgCommands.FactoryReset.Send();
		}

		public virtual Boolean SkipInitialization { get; set; }

		public String ConfigurationRoot { get; }

		public String DeviceRoot { get; }

		/// <summary>
		/// For example, a ConfigurationRoot of "cfg" gives "cfg" joined with "Settings" using the
		/// platform separator. Both settings file paths are built on top of this.
		/// </summary>
		public String SettingsRoot => Path.Combine(ConfigurationRoot, SettingsFolderName);

		public virtual String SettingsFilepath => Path.Combine(SettingsRoot, "H2Settings.xml");

		#endregion

		#region ITarableDevice implementation

		public Boolean IsFlush { get; protected set; }

		public event EventHandler<TareWarningEventArgs> TareWarning;

		public event EventHandler<AsyncEventArgs> Tared;

		public virtual Boolean HaltOnTareWarning { get; set; }

		public Boolean IsTareInProgress { get; private set; }

		/// <summary>
		/// The base implementation does nothing and completes at once; derived devices override it
		/// with a real tare.
		/// </summary>
		public virtual Task Tare()
		{
			return Task.CompletedTask;
		}
		#endregion

		public event EventHandler IsTareInProgressChanged;

		#region IVCGFirmwareDevice implementation
		/// <summary>
		/// Rebuilt on each read. Modules that implement IVCGModule are each passed to
		/// GetFirmwareInstaller. Distinct collapses modules that share one installer into a single
		/// entry, and OfType drops any null the derived class returns.
		/// </summary>
		public IList<IFirmwareInstaller> FirmwareInstallers => GetHardwareModules().OfType<IVCGModule>().Select(GetFirmwareInstaller).Distinct<FirmwareInstaller>().OfType<IFirmwareInstaller>().ToList();

		public virtual void AddFirmwareSearchPath(String path)
		{
			// Iterates a freshly built list, so an installer shared by several modules gets the
			// path only once.
			foreach (IFirmwareInstaller installer in FirmwareInstallers)
			{
				installer.AddSearchPath(path);
			}
		}

		public Boolean IsEnabling { get; protected set; }

		Task<ErrorEventArgs> IVCGFirmwareDevice.NotifyCommandFailed(IVCGCommand cmd)
		{
			return NotifyCommandFailed(cmd);
		}

		/// <summary>
		/// Errors are ignored while enabling or while already waiting for reconnection, so a burst
		/// of failures raises at most one disconnection. A reopened port is still handled while
		/// waiting for reconnection, so the SerialReconnect branch below can re-enable the
		/// device.
		/// </summary>
		async Task IVCGFirmwareDevice.ProcessCanError(CanErrorReceivedEventArgs e)
		{
			if (IsEnabling || (_awaitingReconnection && e.Error != CanError.SerialReconnect))
			{
				return;
			}

			String msg;
			// Maps the error to a user message. SerialReconnect is handled fully inside its case
			// and returns before the logging and disconnection logic below.
			switch (e.Error)
			{
				case CanError.ReadTimeout:
					msg = Resource.CANReadFailure;
					break;
				case CanError.WriteTimeout:
					msg = Resource.MP_DeviceWriteError;
					break;
				case CanError.InvalidPacket:
					msg = Resource.InvalidCANPacket;
					break;
				case CanError.Unknown:
					msg = Resource.UknownCANError + "\n\n" + e.Exception.Message;
					break;
				case CanError.PortError:
					msg = Resource.CANPortError;
					break;
				case CanError.SerialReconnect:
					// A reconnect that ends a waiting period first raises a recoverable disabled
					// event marked Recovering, then falls through to re-enable the device.
					if (_awaitingReconnection)
					{
						Log.ReconnectingAfterSerialReconnect(Logger);
						await RaiseDeviceDisabled(new DisabledEventArgs(this, Resource.MP_AttemptingToRestoreConnection, true, true)
						{
							Recovering = true
						}).ConfigureAwait(false);
					}

					// Re-enables both after a waited-for reconnect and when the device was simply
					// disabled. If the device is already enabled, the reconnect is only logged.
					if (_awaitingReconnection || !IsEnabled)
					{
						IsEnabled = true;
						_awaitingReconnection = false;
						await RaiseDeviceEnabled(new EnabledEventArgs(this, true)).ConfigureAwait(false);
					}
					else
					{
						Log.DeviceNotAwaitingReconnection(Logger);
					}
					return;
				case CanError.SerialDisconnect:
					msg = Resource.MP_USBUnplugged;
					break;
				default:
					// Any CanError value not listed above throws instead of producing a message.
					throw new ArgumentOutOfRangeException();
			}
			Log.ReceivedCanError(Logger, e.Exception, msg, e.Frame, e.Error);
			// A missing or disabled processor, or a closed port, counts as a disconnection.
			// Otherwise the error is reported only as a warning and the device stays enabled.
			if (CommandProcessor is null || !CommandProcessor.IsEnabled || !CommandProcessor.CanPort.IsOpen)
			{
				Log.CommandProcessorDisabledAfterCanError(Logger);

				try
				{
					// The processor is disposed only when it is itself disabled; an enabled
					// processor with a closed port is kept. Clearing the property lets
					// GetVCGCommandProcessor build a new processor later.
					if (CommandProcessor is not null && !CommandProcessor.IsEnabled)
					{
						await CommandProcessor.DisposeAsync().ConfigureAwait(false);
						CommandProcessor = null;
					}
				}
				catch (Exception ex)
				{
					Log.LogException(Logger, ex);
					// When disposal fails, this returns before IsEnabled and _awaitingReconnection
					// are touched, so later CAN errors are still processed.
					DisabledEventArgs disabled = new DisabledEventArgs(this, msg + Environment.NewLine + ex.Message, true, false, e.Exception);
					await RaiseDeviceDisabled(disabled).ConfigureAwait(false);
					return;
				}

				IsEnabled = false;
				// Only the first disconnection raises the event. The flag is set after the event
				// is raised, so errors arriving during that await are still checked against the
				// old value.
				if (!_awaitingReconnection)
				{
					DisabledEventArgs disabled = new DisabledEventArgs(this, msg, true, true, e.Exception);
					await RaiseDeviceDisabled(disabled).ConfigureAwait(false);
					_awaitingReconnection = true;
				}
				else
				{
					Log.DisconnectionEventAlreadyRaised(Logger, msg);
				}
			}
			else
			{
				// The processor and port are still working, so the error is surfaced without
				// disabling the device.
				this.RaiseWarningOccurred(new WarningEventArgs(msg));
			}
		}

		#endregion

		public ValueTask NotifySettingsChanged()
		{
			return this.RaiseSettingsChanged();
		}

		#region IActuatorProvider implementation
		IList<IActuator> IActuatorProvider.Actuators => VcgCommands.ActuatorCommands.Actuators;
		#endregion

		#region IDeviceModuleManager implementation

		public virtual IList<IDeviceModule> GetHardwareModules()
		{
			return new[] { DspModule }.Concat(ActuatorModules).OfType<IDeviceModule>().ToList();
		}
		#endregion

		public IReadOnlyList<VCGHardwareModule> ActuatorModules => _actuatorModules.Values.ToList();

		public DiagnosticModule DiagnosticModule { get; protected set; }

		public VCGHardwareModule DspModule { get; protected set; }

		public CciModule CciModule { get; protected set; }

		#region Send Commands

		/// <summary>
		/// Queries the value from the device. Any exception is turned into an optional warning and
		/// a false result. On success, a setting is marked stored because its value was just read
		/// back from the device.
		/// </summary>
		private async static Task<Boolean> RefreshProperty(IDeviceProperty setting, Action<WarningEventArgs> raiseWarning)
		{
			try
			{
				await setting.QueryPropertyValue().ConfigureAwait(false);
			}
			catch
			{
				if (raiseWarning != null)
				{
					raiseWarning(new WarningEventArgs(String.Format(CultureInfo.CurrentCulture, Resource.FailedToRefreshFormat, setting.DisplayName)));
				}
				return false;
			}

			if (setting is IDevicePropertySetting ps)
			{
				ps.IsStored = true;
			}
			return true;
		}

		/// <summary>
		/// Stores the value on the device and swallows any failure, raising a warning only when an
		/// action is given. Callers get no result, so they cannot tell a failed store from a
		/// successful one.
		/// </summary>
		private async static Task SaveProperty(IDevicePropertySetting setting, Action<WarningEventArgs> warningAction)
		{
			try
			{
				await setting.StorePropertyValue().ConfigureAwait(false);
			}
			catch
			{
				if (warningAction is null)
				{
					return;
				}

				warningAction.Invoke(new WarningEventArgs(String.Format(CultureInfo.CurrentCulture, Resource.FailedToRefreshFormat, setting.DisplayName)));


				return;
			}
		}
		#endregion
		#region PlotCollector implementations

		/// <summary>
		/// Subscribed in the VcgCommands setter. It copies the new value into IsTareInProgress
		/// before raising the event, so handlers see the updated state.
		/// </summary>
		private void OnH2StateInfo_IsTareInProgressChanged(Object sender, DevicePropertyChangedEventArgs<Boolean> e)
		{
			IsTareInProgress = e.NewValue;


			this.IsTareInProgressChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion

		#region IComponentContainer implementation

		/// <summary>
		/// Explicit interface members here forward directly to the base class or to the protected
		/// members of the same name.
		/// </summary>
		DeviceProperty<T> IComponentContainer.RegisterDetachedProperty<T>(String propertyName, DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata propertyValueMetadata)
		{
			return base.RegisterDetachedProperty<T>(propertyName, propertyMetadata, propertyValueMetadata);
		}
		/// <summary>
		/// The aggregator receives only the data source and the observer. Range and row are used
		/// for logging.
		/// </summary>
		public override PlotValue GetPlotValue(IDataSourceProperty dataSource, Int32 observer, Int32 completedCycles, Int32 range, Int32 row)
		{
			Log.RetrievingPlotData(Logger, dataSource.Name, range, row);
			return GrainMeasurementAggregator.GetPlotValue(dataSource, observer);
		}

		public override CycleValue GetCycleValue(IDataSourceProperty dataSource, Int32 observer, Int32 currentCycle, Int32 range, Int32 row)
		{
			Log.RetrievingCycleData(Logger, dataSource.Name, range, row);
			return GrainMeasurementAggregator.GetCycleValue(dataSource, observer, currentCycle);
		}

		void IVCGCommunication.NotifyErrorOccurred(ErrorEventArgs e)
		{
			NotifyErrorOccurred(e);
		}
		T IVCGModule.GetValue<T>(String propertyName)
		{
			return base.GetValue<T>(propertyName);
		}

		void IVCGModule.SetValue<T>(T value, String propertyName)
		{
			base.SetValue(value, propertyName);
		}
		void IVCGModule.TrySetValue<T>(T value, Boolean coerce, String propertyName)
		{
			base.TrySetValue(value, coerce, propertyName);
		}

		T IComponentContainer.RegisterProperty<T>(T property)
		{
			return base.RegisterProperty(property);
		}

		IVCGCommandProcessor IVCGCommunication.CommandProcessor => CommandProcessor;

		public override String Name { get; }

		public override String Version { get; }

		IVCGCommandRegistry IVCGCommunication.CommandRegistry => CommandRegistry;

		void IVCGCommunication.NotifyWarningOccurred(WarningEventArgs e)
		{
			NotifyWarningOccurred(e);
		}

		#endregion

		public event EventHandler<DevicePropertyChangedEventArgs<GrainGageType>> GrainGageTypeChanged;

		#region IGrainMeasurer implementation

		/// <summary>
		/// Fixed at one flush for each strip.
		/// </summary>
		public Int32 FlushesDuringStrip => 1;

		IGrainMeasurementAggregator IGrainMeasurer.GrainMeasurementAggregator => GrainMeasurementAggregator;

		public virtual IDataSourceProperty MoistureDataSource => null;

		public Boolean RepetitiveWeightSupported { get; protected set; }

		public virtual IDataSourceProperty TestWeightDataSource => null;

		public virtual TestWeightType TestWeightType => TestWeightType.None;

		public IDataSourceProperty WeightDataSource => Weight;

		#endregion

		/// <summary>
		/// Requires VcgCommands and its weight sensor to be assigned.
		/// </summary>
		public Double MinimumWeightThreshold => VcgCommands.WeightSensor.MinimumWeightThreshold.Value;

		/// <summary>
		/// Classic gages disable moisture; any other gage type makes it optional.
		/// </summary>
		public MoistureRequirementType MoistureRequired
		{
			get
			{
				// GrainGageType falls back to Classic while the commands or system settings are
				// null, so moisture reads as None until they are available.
				if (GrainGageType is GrainGageType.Classic)
				{
					return MoistureRequirementType.None;
				}

				return MoistureRequirementType.Optional;
			}
		}

		public virtual Boolean MoistureConnected => true;

		#region GleanControl

		public event EventHandler GleanStarted;

		public event EventHandler GleanStopped;

		public Boolean IsGleanModeActive { get; protected set; }

		public async Task EnterGlean()
		{
			Log.EnteringGleanMode(Logger);

			// A GleanStart device script, if present, replaces the gateway command.
			// IsGleanModeActive and the event change only after the await succeeds; if it throws,
			// both stay as they were.
			if (ScriptRunner.HasDeviceScript(DeviceScriptType.GleanStart))
			{
				await RunDeviceScript(DeviceScriptType.GleanStart).ConfigureAwait(false);
			}
			else
			{
				await VcgCommands.H2ControlCommands.Send(GatewayCollectionMode.Glean).ConfigureAwait(false);
			}

			IsGleanModeActive = true;
			RaiseGleanStart();
		}
		public async Task ExitGlean()
		{
			Log.ExitingGleanMode(Logger);

			if (ScriptRunner.HasDeviceScript(DeviceScriptType.GleanStop))
			{
				await RunDeviceScript(DeviceScriptType.GleanStop).ConfigureAwait(false);
			}
			else
			{
				// Without a script, the gateway returns to Plot mode only for CollectionMode.Plot;
				// every other mode goes back to Strip. CheckTareAll is then sent after the mode
				// change.
				if (CollectionMode == CollectionMode.Plot)
				{
					await VcgCommands.H2ControlCommands.Send(GatewayCollectionMode.Plot).ConfigureAwait(false);
				}
				else
				{
					await VcgCommands.H2ControlCommands.Send(GatewayCollectionMode.Strip).ConfigureAwait(false);
				}

				await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CheckTareAll).ConfigureAwait(false);
			}

			IsGleanModeActive = false;
			RaiseGleanStopped();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Reuses the existing processor if there is one. A newly built processor is not stored in
		/// CommandProcessor; only the port is kept. Each call made while CommandProcessor is null
		/// therefore opens a new port and builds a new processor, and storing the result is left to
		/// the caller.
		/// </summary>
		public virtual IVCGCommandProcessor GetVCGCommandProcessor(String portName = null)
		{
			if (CommandProcessor is not null)
			{
				return CommandProcessor;
			}

			ICanPort canPort = GetCanPort(portName);
			CanPortImplementation = canPort;
			return new VCGCommandProcessor(this, canPort, _timerProvider, LoggerFactory);
		}

		public IVcgCommands VcgCommands
		{
			get => _vcgCommands;
			protected set
			{
				// The handler is removed from the old commands before being added to the new ones,
				// so only the current commands drive IsTareInProgress.
				if (_vcgCommands is not null)
				{
					_vcgCommands.H2StateInfo.IsTareInProgressChanged -= OnH2StateInfo_IsTareInProgressChanged;
				}
				_vcgCommands = value;
				_vcgCommands.H2StateInfo.IsTareInProgressChanged += OnH2StateInfo_IsTareInProgressChanged;
			}
		}

		/// <summary>
		/// Null-conditional reads give Classic until the commands and their system settings exist.
		/// </summary>
		public GrainGageType GrainGageType => VcgCommands?.SystemSettings?.GrainGageType.Value ?? GrainGageType.Classic;

		public override ValueTask RaiseDeviceDisabled(DisabledEventArgs args)
		{
			// Only non-recoverable events clear IsEnabled here. For recoverable ones, callers such
			// as ProcessCanError set IsEnabled themselves.
			if (!args.Recoverable)
			{
				IsEnabled = false;
			}
			return base.RaiseDeviceDisabled(args);
		}

		protected override void Dispose(Boolean disposing)
		{
			// The subscription is released only on explicit disposal, not from a finalizer path. A
			// later Dispose on the CompositeDisposable has no further effect.
			if (disposing)
			{
				_disposables.Dispose();
			}
			base.Dispose(disposing);
		}

		protected override async ValueTask DisposeAsyncCore()
		{
			// The async path always releases the subscription before base cleanup runs.
			_disposables.Dispose();

			await base.DisposeAsyncCore().ConfigureAwait(false);
		}

		/// <summary>
		/// Derived devices supply the gage type setup and the firmware installer for each module;
		/// FirmwareInstallers depends on the latter.
		/// </summary>
		protected abstract Task<String> ConfigureGrainGageType();
		protected abstract FirmwareInstaller GetFirmwareInstaller(IVCGModule module);
		#endregion
	}
}
