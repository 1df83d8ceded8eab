/*
 * Prepares a grain gage for harvest and supplies its harvest screens. H2HarvestSetup decides
 * whether a harvest can resume from the curve name saved in map storage and builds the setup
 * screens. Its ConfigureHarvest warns about missing data sources, activates the chosen or
 * last-saved moisture curve, saves that name back and writes a settings snapshot to the backup
 * log. The screen providers built by GetHarvestSetupScreens are kept in fields that
 * ConfigureHarvest reads and then clears, so screens are expected to be fetched before
 * configuring. H2QuadScreenProvider picks the harvest quad views from collection mode, sub-cycle
 * count and developer mode, and H2SettingsContentProvider maps settings categories to icons.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.HSeriesGG.Views;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ELBELIA.Devices.HSeriesGG
{
	/// <summary>
	/// Harvest setup for an H2 gage; its state lives across three calls: screens are built, harvest
	/// is configured, and later tare events log the settings again.
	/// </summary>
	public class H2HarvestSetup : IHarvestSetup, IDisposable
	{
		/// <summary>
		/// Map-storage setting that holds the name of the last activated curve; read by
		/// GetResumeState and ConfigureHarvest, and written only after a curve is activated.
		/// </summary>
		private const string LastCurveKey = "Last_Curve";

		private readonly IH2GrainGage _device;

		private readonly ILogger _logger;

		private readonly IServiceProvider _services;

		/// <summary>
		/// Set by GetHarvestSetupScreens when a curve screen is offered; ConfigureHarvest prefers
		/// its curve name over the saved one and then sets it back to null.
		/// </summary>
		private MoistureCurveSetupViewProvider _moistureCurveSetupViewProvider;

		/// <summary>
		/// Set only when the weight-type screen is shown; ConfigureHarvest copies its
		/// RepetitiveWeight into the payload and then clears it.
		/// </summary>
		private WeightTypeSetupViewProvider _weightTypeSetupViewProvider;

		private IMoistureCurveConfigurable MoistureCurveConfigurable => _device.MoistureCurveConfigurable;

		public H2HarvestSetup(IH2GrainGage device, IServiceProvider services, ILogger<H2HarvestSetup> logger)
		{
			_device = device ?? throw new ArgumentNullException("device");
			_services = services ?? throw new ArgumentNullException("services");
			_logger = logger ?? throw new ArgumentNullException("logger");
			// The hub event is static, so this subscription keeps the instance reachable until
			// Dispose removes it.
			ViewContextHub.CurrentViewContextChanged += WhenViewContextChanges;
		}

		public void Dispose()
		{
			ViewContextHub.CurrentViewContextChanged -= WhenViewContextChanges;
			if (_device != null)
			{
				_device.Tared -= WhenTared;
			}
		}

		/// <summary>
		/// Only a Moisture data source needs a curve; without one, resuming is always allowed with
		/// an empty message.
		/// </summary>
		public async Task<HarvestResumeState> GetResumeState(IGeoMapStorage mapStorage, HarvestSetupPayload payload)
		{
			if (payload.DataSources.Contains("Moisture"))
			{
				string lastCurveName = await mapStorage.GetSetting(LastCurveKey, (string s) => s).ConfigureAwait(continueOnCapturedContext: false);
				if (string.IsNullOrEmpty(lastCurveName))
				{
					return new HarvestResumeState(CanResume: false, Resource.NoMoistureCurveAvailableError);
				}
				try
				{
					// A FileNotFoundException from GetCurve is handled the same way as a null
					// curve: the saved curve is reported as not available.
					if (MoistureCurveConfigurable.GetCurve(lastCurveName) == null)
					{
						return new HarvestResumeState(CanResume: false, Resource.HarvestEnable_LastCurveNotAvailableErrorMessage);
					}
				}
				catch (FileNotFoundException)
				{
					return new HarvestResumeState(CanResume: false, Resource.HarvestEnable_LastCurveNotAvailableErrorMessage);
				}
			}
			return new HarvestResumeState(CanResume: true, string.Empty);
		}

		/// <summary>
		/// Order matters: warnings are shown first, then the curve is resolved, activated and
		/// saved, the repetitive-weight choice is copied, the screen fields are cleared, and the
		/// settings are logged last.
		/// </summary>
		public async Task ConfigureHarvest(IGeoMapStorage mapStorage, HarvestSetupPayload payload, Action<string> messageNotifier)
		{
			ValidateCycleScripts(payload);
			string loadingMessage = string.Empty;
			bool noMoisture = false;
			bool missingTestWeight = false;
			if (payload.DataSources.Contains("Moisture"))
			{
				loadingMessage = Resource.LoadingMoistureCurve;
			}
			else
			{
				loadingMessage = Resource.H2HarvestSetup_ConfigureHarvest_Loading_Chamber_Calibration;
				// Moisture counts as missing only when it was not selected and no curve screen
				// exists. Per GetHarvestSetupScreens, the screen exists without Moisture only in
				// Plot mode.
				noMoisture = _moistureCurveSetupViewProvider == null;
			}
			// Test weight counts as missing when the device has a test weight type but the payload
			// does not collect it.
			if (!payload.DataSources.Contains("TestWeight") && _device.TestWeightType != TestWeightType.None)
			{
				missingTestWeight = true;
			}
			bool moistureOptional = _device.MoistureRequired == MoistureRequirementType.Optional;
			bool noMoistureNoTestWeight = noMoisture && missingTestWeight;
			bool noMoistureOnly = noMoisture && !missingTestWeight;
			bool noTestWeightOnly = !noMoisture && missingTestWeight;
			// At most one warning is sent. Example: neither source is present and moisture is
			// required, so the first two branches fail and the third sends only the test-weight
			// message. When only moisture is missing and it is required, no warning is sent.
			if (noMoistureNoTestWeight && moistureOptional)
			{
				string message = Resource.H2HarvestSetup_ConfigureHarvest_Moisture_and_Test_Weight_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Moisture_and_Test_Weight_are_selected_for_data_capture_via_Harvest_Setup_;
				string title = Resource.H2HarvestSetup_ConfigureHarvest_Missing_Data;
				UserNotificationPost.SendWarning(message, title);
			}
			else if (noMoistureOnly && moistureOptional)
			{
				string message = Resource.H2HarvestSetup_ConfigureHarvest_Moisture_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Moisture_is_selected_for_data_capture_via_Harvest_Setup_;
				string title = Resource.H2HarvestSetup_ConfigureHarvest_Missing_Data;
				UserNotificationPost.SendWarning(message, title);
			}
			else if (noTestWeightOnly || noMoistureNoTestWeight)
			{
				string message = Resource.H2HarvestSetup_ConfigureHarvest_Test_Weight_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Test_Weight_is_selected_for_data_capture_via_Harvest_Setup;
				string title = Resource.H2HarvestSetup_ConfigureHarvest_Missing_Data;
				UserNotificationPost.SendWarning(message, title);
			}
			messageNotifier(loadingMessage);
			string name;
			// The curve picked on the setup screen wins; the name saved from the previous harvest
			// is only a fallback.
			if (!string.IsNullOrEmpty(_moistureCurveSetupViewProvider?.MoistureCurveName))
			{
				name = _moistureCurveSetupViewProvider.MoistureCurveName;
			}
			else
			{
				name = await mapStorage.GetSetting(LastCurveKey, (string s) => s).ConfigureAwait(continueOnCapturedContext: false);
			}
			// A missing name is an error only when Moisture is collected; otherwise the curve
			// steps are skipped entirely.
			if (string.IsNullOrEmpty(name) && payload.DataSources.Contains("Moisture"))
			{
				throw new InvalidOperationException(Resource.HarvestEnable_CurveNotConfiguredErrorMessage);
			}
			if (!string.IsNullOrEmpty(name))
			{
				MoistureCurve curve = MoistureCurveConfigurable.GetCurve(name);
				if (curve == null)
				{
					throw new InvalidOperationException(Resource.HarvestEnable_LastCurveNotAvailableErrorMessage);
				}
				// A full-chamber weight within 0.001 of zero counts as uncalibrated, so 0.0004 is
				// rejected while 0.002 passes.
				if (Math.Abs(curve.FullChamberWeight) < 0.001)
				{
					throw new Exception(Resource.H2HarvestSetup_ConfigureHarvest_Selected_chamber_calibration_is_not_calibrated__Please_run_a_chamber_calibration_routine_before_entering_harvest_);
				}
				// The sensor checks only send notifications and never stop the harvest; the curve
				// is still activated afterwards.
				if (!noMoisture)
				{
					if (curve.IsScio && _device.Commands.SystemInfo.MoistureSensorType != MoistureSensorType.SCiO)
					{
						string message = Resource.The_selected_chamber_calibration_is_intended_for_a_SCiO_NIR_sensor__but_no_SCiO_NIR_sensor_is_connected__Moisture_data_will_not_be_collected_;
						string title = Resource.Missing_SCiO_NIR_Sensor;
						UserNotificationPost.SendError(message, title);
					}
					else if (!curve.IsScio && _device.Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO)
					{
						string message = Resource.The_selected_chamber_calibration_is_intended_for_a_AllaLix_moisture_sensor__but_a_SCiO_NIR_sensor_is_connected__Ensure_that_you_are_using_a_SCiO_NIR_chamber_calibration_to_collection_NIR_data_;
						string title = Resource.Sensor_Type_Mismatch;
						UserNotificationPost.SendError(message, title);
					}
					else if (!curve.IsScio && curve.M2GrainModel != GrainModel.None && curve.M2Offset == 0f)
					{
						string message = Resource.H2HarvestSetup_ConfigureHarvest_The_selected_curve_is_configured_to_use_the_H2_Moisture_2_0_model_but_has_not_been_calibrated__Moisture_data_may_be_inaccurate_until_a_calibration_is_performed_;
						string title = Resource.H2HarvestSetup_ConfigureHarvest_Uncalibrated_H2_Moisture_2_0;
						UserNotificationPost.SendWarning(message, title);
					}
				}
				// The unsupported-grain-model handler stays attached only while ActivateCurve
				// runs; the finally block removes it even when activation throws.
				IGrainTypeInformationProvider grainTypeInformationProvider = MoistureCurveConfigurable as IGrainTypeInformationProvider;
				if (grainTypeInformationProvider != null)
				{
					grainTypeInformationProvider.ActivatingUnsupportedGrainModel += WhenActivatingUnsupportedGrainModelRequestsUserAttention;
				}
				try
				{
					await MoistureCurveConfigurable.ActivateCurve(curve).ConfigureAwait(continueOnCapturedContext: false);
				}
				finally
				{
					if (grainTypeInformationProvider != null)
					{
						grainTypeInformationProvider.ActivatingUnsupportedGrainModel -= WhenActivatingUnsupportedGrainModelRequestsUserAttention;
					}
				}
				// The name is saved only after activation succeeds, so a failed activation leaves
				// the earlier saved name in place.
				await mapStorage.SaveSetting(LastCurveKey, curve.Name).ConfigureAwait(continueOnCapturedContext: false);
			}
			if (_weightTypeSetupViewProvider != null)
			{
				payload.IsRepetitiveData = _weightTypeSetupViewProvider.RepetitiveWeight;
			}
			// Clearing these means a later ConfigureHarvest without freshly built screens falls
			// back to the saved curve name.
			_moistureCurveSetupViewProvider = null;
			_weightTypeSetupViewProvider = null;
			// If PlotCollector is not an IHMGrainGage, the cast gives null and the log write
			// returns without subscribing to Tared.
			WriteSettingsToBackupLog(payload.PlotCollector as IHMGrainGage);
		}

		/// <summary>
		/// Also stores the created providers in fields so that ConfigureHarvest can read the user's
		/// choices.
		/// </summary>
		public async Task<IReadOnlyList<IHarvestSetupViewProvider>> GetHarvestSetupScreens(IGeoMapStorage mapStorage, HarvestSetupPayload payload, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
		{
			List<IHarvestSetupViewProvider> setups = new List<IHarvestSetupViewProvider>();
			if (payload.DataSources.Contains("Moisture"))
			{
				_moistureCurveSetupViewProvider = new MoistureCurveSetupViewProvider(MoistureCurveConfigurable, isLeft: true, null, viewFactory, viewModelLocator);
			}
			else if (payload.CollectionMode == CollectionMode.Plot)
			{
				// Without Moisture, Plot mode still needs a chamber calibration, so the same
				// screen is shown under a different title.
				_moistureCurveSetupViewProvider = new MoistureCurveSetupViewProvider(MoistureCurveConfigurable, isLeft: true, Resource.H2HarvestSetup_GetHarvestSetupScreens_Select_Chamber_Calibration, viewFactory, viewModelLocator);
			}
			if (_moistureCurveSetupViewProvider != null)
			{
				setups.Add(_moistureCurveSetupViewProvider);
			}
			// The weight-type screen is offered only when the map has no Weight trait yet.
			if (_device.RepetitiveWeightSupported)
			{
				Trait weightTrait = await mapStorage.GetTrait("Weight").ConfigureAwait(continueOnCapturedContext: false);
				if (weightTrait == null)
				{
					_weightTypeSetupViewProvider = new WeightTypeSetupViewProvider(viewFactory, viewModelLocator);
					setups.Add(_weightTypeSetupViewProvider);
				}
			}
			return setups;
		}

		/// <summary>
		/// Skips any category or group named "Actuator" and appends each remaining setting as
		/// "[Name:value] " in display units.
		/// </summary>
		private static void AppendSettings(ISettingsProvider gg, StringBuilder sb)
		{
			List<IDeviceProperty> settings = new List<IDeviceProperty>();
			foreach (CategorizedPropertyContainer<IDeviceSetting> category in gg.Settings)
			{
				if (category.CategoryName == "Actuator")
				{
					continue;
				}
				foreach (DevicePropertyGroup<IDeviceSetting> propertyGroup in category.PropertyGroups)
				{
					if (!(propertyGroup.GroupName == "Actuator"))
					{
						foreach (IDeviceSetting property in propertyGroup.Properties)
						{
							settings.Add(property);
						}
					}
				}
			}
			foreach (IDeviceProperty setting in settings)
			{
				sb.AppendFormat("[{0}:{1}] ", setting.Name, DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(setting));
			}
		}

		private void ValidateCycleScripts(HarvestSetupPayload payload)
		{
			if ((_device as ISubCycleDevice)?.MaxSubCycleCount > 1)
			{
				_ = payload.CollectionMode;
				_ = payload.CollectionMode;
			}
		}

		/// <summary>
		/// Runs after each tare while subscribed and logs the current device settings with a
		/// different prefix.
		/// </summary>
		private void WhenTared(object sender, EventArgs e)
		{
			WriteSettingsToBackupLog(_device, "Settings after Tare ->");
		}

		/// <summary>
		/// Leaving the Harvest context stops tare logging; WriteSettingsToBackupLog subscribes
		/// again on the next harvest.
		/// </summary>
		private void WhenViewContextChanges(object sender, ViewContextChangedEventArgs e)
		{
			if (e.Previous == MirusViewContext.Harvest && _device != null)
			{
				_device.Tared -= WhenTared;
			}
		}

		/// <summary>
		/// Builds one backup-log line from several parts: actuator timings, settings, display
		/// units, device info and the active curve. The same pieces also go to the logger.
		/// </summary>
		private void WriteSettingsToBackupLog(IHMGrainGage gg, string prefix = "SETTINGS -> ")
		{
			IBackupLog backupLog = _services.GetRequiredService<IBackupLog>();
			if (backupLog == null || gg == null)
			{
				return;
			}
			// Removing before adding keeps a single subscription however often this method runs.
			_device.Tared -= WhenTared;
			_device.Tared += WhenTared;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(prefix);
			// Logs only VCG actuators: OST, OTT and CTT are their open-state, open-transition and
			// close-transition times.
			foreach (IActuator actuator in gg.Actuators)
			{
				// Actuators of type None are left out of the log.
				if (actuator is IVCGActuator vcgActuator && vcgActuator.ActuatorType != ActuatorType.None)
				{
					stringBuilder.AppendFormat("[{0} OST:{1} OTT:{2} CTT:{3}] ", vcgActuator.Name, vcgActuator.OpenStateTime, vcgActuator.OpenTransitionTime, vcgActuator.CloseTransitionTime);
				}
			}
			// Same filtering as AppendSettings: anything under an "Actuator" category or group is
			// left out, since actuators are logged above.
			List<IDeviceProperty> settings = new List<IDeviceProperty>();
			foreach (CategorizedPropertyContainer<IDeviceSetting> category in gg.Settings)
			{
				if (category.CategoryName == "Actuator")
				{
					continue;
				}
				foreach (DevicePropertyGroup<IDeviceSetting> propertyGroup in category.PropertyGroups)
				{
					if (!(propertyGroup.GroupName == "Actuator"))
					{
						foreach (IDeviceSetting property in propertyGroup.Properties)
						{
							settings.Add(property);
						}
					}
				}
			}
			foreach (IDeviceProperty setting in settings)
			{
				stringBuilder.AppendFormat("[{0}:{1}] ", setting.Name, DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(setting));
			}
			stringBuilder.AppendFormat("[Units:{0}]", DevicePropertyFormatter.DisplayUnits);
			// Any failure from here on is logged together with the text built so far and shown to
			// the user. The exception is not rethrown, so harvest setup continues.
			try
			{
				string info = string.Empty;
				foreach (CategorizedPropertyContainer<IDeviceProperty> infoCategory in gg.Info)
				{
					foreach (DevicePropertyGroup<IDeviceProperty> infoGroup in infoCategory.PropertyGroups)
					{
						foreach (IDeviceProperty infoProperty in infoGroup.Properties)
						{
							// Each info entry reads "[Name:value unit] ", with the short
							// display-unit name appended after the value.
							info += $"[{infoProperty.Name}:{DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(infoProperty)} {DevicePropertyFormatter.ConvertToDisplayUnitsShort(infoProperty.DevicePropertyUnits)}] ";
						}
					}
				}
				StringBuilder curveBuilder = new StringBuilder();
				if (gg.MoistureCurveConfigurable.ActiveCurve != null)
				{
					curveBuilder.AppendFormat("[MoistureCurveName:{0}]", gg.MoistureCurveConfigurable.ActiveCurve.Name);
					curveBuilder.AppendFormat("[MoisturCalibrationTemp:{0}]", gg.MoistureCurveConfigurable.ActiveCurve.CalibrationTemperature);
					curveBuilder.AppendFormat("[MoistureTempCoeff:{0}]", gg.MoistureCurveConfigurable.ActiveCurve.TemperatureCoefficient);
					curveBuilder.AppendFormat("[EffectiveChamberVolume:{0}]", gg.MoistureCurveConfigurable.ActiveCurve.EffectiveCupVolume);
					curveBuilder.AppendFormat("[ChamberInsertCount:{0}]", gg.MoistureCurveConfigurable.ActiveCurve.ChamberInsertsCount);
					curveBuilder.AppendFormat("[M2GrainType:{0}]", gg.MoistureCurveConfigurable.ActiveCurve.M2GrainModel);
					curveBuilder.AppendFormat("[M2CalibrationOffset:{0}]", gg.MoistureCurveConfigurable.ActiveCurve.M2Offset);
					if (gg.MoistureCurveConfigurable.ActiveCurve.ConstituentOffsets != null)
					{
						foreach (KeyValuePair<string, double> constituentOffset in gg.MoistureCurveConfigurable.ActiveCurve.ConstituentOffsets)
						{
							// Offsets are written with up to three decimals, for example 1.23456
							// gives ScioOffset…:1.235.
							curveBuilder.Append($"[ScioOffset{constituentOffset.Key}:{constituentOffset.Value:0.###}]");
						}
					}
					curveBuilder.Append("POINTS->");
					foreach (MoisturePoint point in gg.MoistureCurveConfigurable.ActiveCurve.MoisturePoints)
					{
						curveBuilder.AppendFormat($"[{point.Moisture},{point.Voltage}]");
					}
				}
				else
				{
					curveBuilder.AppendFormat("[MoistureCurveName:{0}]", "Moisture Curve Disabled");
				}
				string curveText = curveBuilder.ToString();
				// The logger receives three separate entries, while the backup log gets the same
				// parts joined into a single line.
				_logger.LogInformation("Entering harvest on {0}: {1}", gg.Name, stringBuilder.ToString());
				_logger.LogInformation("INFO -> {0}", info);
				_logger.LogInformation("MoistureCurve -> {0}", curveText);
				stringBuilder.AppendFormat(" INFO -> {0}", info);
				stringBuilder.AppendFormat("MOISTURECURVE -> {0}", curveText);
				string logLine = stringBuilder.ToString();
				backupLog.LogData(new string[1] { logLine });
				// Attached devices' settings go only to the logger, not to the backup log.
				if (gg.AttachedDevices?.Count > 0)
				{
					StringBuilder attachmentsBuilder = new StringBuilder();
					attachmentsBuilder.AppendLine();
					foreach (IPlotCollectorAttachment attachedDevice in gg.AttachedDevices)
					{
						attachmentsBuilder.AppendLine($"{attachedDevice.Name} SETTINGS -> ");
						AppendSettings(attachedDevice, attachmentsBuilder);
					}
					_logger.LogInformation(attachmentsBuilder.ToString());
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to write settings to backup log: {0}", stringBuilder.ToString());
				UserNotificationPost.SendError(string.Format(Resource.Failed_to_write_settings_to_backup_log___0_, ex.Message), Resource.Backup_Log_Error);
			}
		}

		/// <summary>
		/// Static so it can be attached and removed by reference around ActivateCurve; the warning
		/// names the unsupported grain type and offers only an OK action.
		/// </summary>
		internal static void WhenActivatingUnsupportedGrainModelRequestsUserAttention(object sender, ActivatingUnsupportedGrainModelEventArguments args)
		{
			string message = string.Format(Resource.Unsupported_Grain_Model_Activation_Warning_Message, args.UnsupportedGrainTypeInformation.Name);
			string title = Resource.Unsupported_Grain_Model_Activation_Warning_Caption;
			UserNotificationPost.SendWarning(message, title, NotificationAction.NoOp(Resource.Ok));
		}
	}
	/// <summary>
	/// Supplies the harvest quad views for an H2 gage and the default quad layout in Plot mode.
	/// </summary>
	public class H2QuadScreenProvider : IQuadViewProvider, IDisposable
	{
		public const string RealTimeDataQuadName = "RealTimeWeightData";

		private readonly IMapStorageAccess _mapStorageAccess;

		private readonly IPlotDataPersistenceNotifier _plotDataPersistenceNotifier;

		private readonly IApplicationSettingsProvider _applicationSettingsProvider;

		private readonly IAsyncDispatcher _dispatcher;

		private readonly ILoggerFactory _loggerFactory;

		public H2GrainGage H2 { get; }

		public H2QuadScreenProvider(H2GrainGage h2, IMapStorageAccess mapStorageAccess, IPlotDataPersistenceNotifier plotDataPersistenceNotifier, IApplicationSettingsProvider applicationSettingsProvider, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
		{
			_mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException("mapStorageAccess");
			_plotDataPersistenceNotifier = plotDataPersistenceNotifier ?? throw new ArgumentNullException("plotDataPersistenceNotifier");
			_applicationSettingsProvider = applicationSettingsProvider ?? throw new ArgumentNullException("applicationSettingsProvider");
			_dispatcher = dispatcher ?? throw new ArgumentNullException("dispatcher");
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException("loggerFactory");
			H2 = h2;
		}

		public void Dispose()
		{
		}

		public Task<IReadOnlyList<IQuadView>> GetQuadViews()
		{
			return Task.FromResult(CreateQuadViews());
		}

		public Task OnPreviewLoadQuadSetup(QuadSetup quadSetup, bool isDefault)
		{
			// Only a default setup in Plot mode is changed: quad 1 shows cycle data and quad 2
			// shows real-time weight.
			if (isDefault && H2.CollectionMode == CollectionMode.Plot)
			{
				quadSetup.Quad1Mode = CycleDataQuadViewModel.QuadViewName;
				quadSetup.Quad2Mode = RealTimeDataQuadName;
			}
			return Task.CompletedTask;
		}

		private IReadOnlyList<IQuadView> CreateQuadViews()
		{
			List<IQuadView> quadViews = new List<IQuadView>();
			quadViews.Add(new QuadView<RealTimeDataView, RealTimeWeightDataViewModel>(ButtonIcons.Monitor, RealTimeDataQuadName, Resource.RealTimeWeightQuadName, true, NavigationOrder.Harvest));
			// Cycle data is offered in Plot mode or when the gage runs more than one sub-cycle.
			if (H2.CollectionMode == CollectionMode.Plot || H2.MaxSubCycleCount > 1)
			{
				quadViews.Add(new CycleDataQuadViewModel(_mapStorageAccess, _plotDataPersistenceNotifier, _dispatcher, _loggerFactory));
			}
			// The ECU emulator view appears only when developer mode is enabled in the application
			// settings.
			if (ReservedApplicationSettings.GetDeveloperModeEnabled(_applicationSettingsProvider))
			{
				quadViews.Add(new EcuEmulatorQuadView());
			}
			return quadViews;
		}
	}
	internal class EcuEmulatorQuadView : QuadView<EcuEmulatorView, EcuEmulatorViewModel>
	{
		public EcuEmulatorQuadView()
			: base(ButtonIcons.Gamertag, "ecu", Resource.EcuEmulatorQuadView_EcuEmulatorQuadView_ECU_Emulator, true, NavigationOrder.Harvest)
		{
		}
	}
	public class H2SettingsContentProvider : SettingsContentProviderBase
	{
		public H2SettingsContentProvider(IAsyncDispatcher dispatcher)
			: base(dispatcher)
		{
		}

		/// <summary>
		/// Each settings category name is paired with the icon view shown for it.
		/// </summary>
		protected override ImmutableDictionary<string, object>.Builder ComposeSettingsContent(ImmutableDictionary<string, object>.Builder builder)
		{
			builder.Add("Actuator", GetAppIconView(AppIcon.Actuator));
			builder.Add("Calibration", GetAppIconView(AppIcon.Cog));
			builder.Add("Info", GetAppIconView(AppIcon.About));
			builder.Add("Sensors", GetAppIconView(AppIcon.CrossHairsGps));
			return builder;
		}
	}
}
