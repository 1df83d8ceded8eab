/*
 * Drives an editing screen for one moisture curve. OnAppeared takes the curve, the device and the
 * configurable from the incoming message. It fills lazily created DeviceProperty objects from the
 * curve and decides whether the curve is Scio, M2 or EM. It then puts the matching
 * DeviceSettingViewModel rows into a DynamicData source list, which the view reads through a
 * sorted collection updated on the UI dispatcher. Each change to MoisturePoints re-runs validation
 * of the calibration points and refills the chart values. The commands for cycling, taring,
 * editing points and saving are gated by CanCycle and CanSelectOk, and InvalidateCommands
 * re-queries them whenever an input to those checks changes. Saving goes through SelectOk, which
 * rebuilds _currentCurve with LoadUserEditedCurve and hands it to the IMoistureCurveConfigurable.
 * A close with edits goes through QuerySaveAndClose, and a recalibration request waits until
 * OnDisappeared.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Binding;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scio;
using DorneBex.Core;
using DorneBex.Core.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using LiveCharts;
using LiveCharts.Defaults;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using ELBELIA.Alta.Messaging;

namespace ELBELIA.Alta.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class MoistureCurveEditViewModel : ScreenViewModel<MoistureCurveEditMessage>
    {
        /// <summary>
        /// Both dependencies are required. The logger factory is also kept so that every
        /// DeviceSettingViewModel built later gets it. Both source lists are wired here, so any
        /// later Add, Remove or Edit on them reaches the bound read-only collections.
        /// </summary>
        public MoistureCurveEditViewModel(IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            // The constituent names are naturally sorted, so a name such as "Item2" comes before
            // "Item10". They are then marshalled to the UI dispatcher and bound to _constituents.
            // The subscription is disposed together with the view model.
            _constituentsSource = new SourceList<string>().DisposeWith(this);
            _constituentsSource
                .Connect()
                .Sort(NaturalSortExpressionComparer<string>.Ascending(v => v))
                .ObserveOnUI(dispatcher)
                .Bind(out _constituents)
                .Subscribe()
                .DisposeWith(this);

            // Each setting row gets WhenSettingValueChanges attached, so editing any row makes
            // every command re-check whether it can run.
            _settingsSource = new();
            _settingsSource
                .Connect()
                .OnItemAdded(vm =>
                {
                    vm.ValueChanged += WhenSettingValueChanges;
                })
                .OnItemRemoved(vm =>
                {
                    // Because of the true argument, DynamicData also runs this handler for rows
                    // still in the list when the subscription is disposed, so no row keeps the
                    // handler attached.
                    vm.ValueChanged -= WhenSettingValueChanges;
                }, true)
                .OnItemRefreshed(vm =>
                {
                    // Detaching before attaching keeps the handler attached exactly once, however
                    // often a row is refreshed. Removing a handler that is not attached does
                    // nothing in C#.
                    vm.ValueChanged -= WhenSettingValueChanges;
                    vm.ValueChanged += WhenSettingValueChanges;
                })
                .Sort(NaturalSortExpressionComparer<DeviceSettingViewModel>.Ascending(vm => vm.Name))
                .ObserveOnUI(dispatcher)
                .Bind(out _settings)
                .Subscribe()
                .DisposeWith(this);

            HeaderText = Properties.Resource.MoistureCurveEditViewModel_MoistureCurveEditViewModel_Moisture_Curve_Edit;
            // The graph starts visible. OnShowGraphChanged then sets ShowSettings to false,
            // because the two panels exclude each other.
            ShowGraph = true;
        }

        /// <summary>
        /// These columns are removed from any column set by SetVisibleMoistureCurveColumns when the
        /// device's moisture sensor is optional.
        /// </summary>
        private const MoistureCurveSampleColumns ColumnsToHideForOptionalMoistureSensor = MoistureCurveSampleColumns.TestWeight | MoistureCurveSampleColumns.TestWeightRef | MoistureCurveSampleColumns.ChamberWeight | MoistureCurveSampleColumns.CompensatedChamberVolume;
        /// <summary>
        /// Only the EM set shows EMMoisture, Voltage and Temperature. The M2 set adds Offset, and
        /// the Scio set has neither of these extras.
        /// </summary>
        private const MoistureCurveSampleColumns EMColumns = MoistureCurveSampleColumns.Sample | MoistureCurveSampleColumns.EMMoisture | MoistureCurveSampleColumns.MoistureRef | MoistureCurveSampleColumns.Voltage | MoistureCurveSampleColumns.Weight | MoistureCurveSampleColumns.TestWeight | MoistureCurveSampleColumns.TestWeightRef | MoistureCurveSampleColumns.ChamberWeight | MoistureCurveSampleColumns.CompensatedChamberVolume | MoistureCurveSampleColumns.Temperature;
        private const MoistureCurveSampleColumns M2Columns = MoistureCurveSampleColumns.Sample | MoistureCurveSampleColumns.Moisture | MoistureCurveSampleColumns.MoistureRef | MoistureCurveSampleColumns.Weight | MoistureCurveSampleColumns.TestWeight | MoistureCurveSampleColumns.TestWeightRef | MoistureCurveSampleColumns.ChamberWeight | MoistureCurveSampleColumns.CompensatedChamberVolume | MoistureCurveSampleColumns.Offset;
        private const MoistureCurveSampleColumns ScioColumns = MoistureCurveSampleColumns.Sample | MoistureCurveSampleColumns.Moisture | MoistureCurveSampleColumns.MoistureRef | MoistureCurveSampleColumns.Weight | MoistureCurveSampleColumns.TestWeight | MoistureCurveSampleColumns.TestWeightRef | MoistureCurveSampleColumns.ChamberWeight | MoistureCurveSampleColumns.CompensatedChamberVolume;

        private readonly ReadOnlyObservableCollection<string> _constituents;
        private readonly SourceList<string> _constituentsSource;

        private readonly IAsyncDispatcher _dispatcher;
        private readonly ILoggerFactory _loggerFactory;

        private readonly ReadOnlyObservableCollection<DeviceSettingViewModel> _settings;
        private readonly SourceList<DeviceSettingViewModel> _settingsSource;

        /// <summary>
        /// Written by LoadMoisturePointArrayAndCheckValidity and read by CanSelectOk, so OK stays
        /// disabled until a validation pass succeeds.
        /// </summary>
        private bool _arePointsInvalid;
        private DeviceProperty _calibrationTempProperty;
        /// <summary>
        /// True only when the configurable's Calibrator is an IChamberCalibrator.
        /// LaunchRecalibration depends on this when it casts.
        /// </summary>
        [ObservableProperty] private bool _canRecalibrate;
        [ObservableProperty] private bool _canShowGraph;
        [ObservableProperty] private bool _convertToM2;
        /// <summary>
        /// This is the working curve that edits are applied to. LoadUserEditedCurve replaces it
        /// with a fresh copy built from the screen's current values.
        /// </summary>
        private MoistureCurve _currentCurve;

        /// <summary>
        /// Besides being required, containing only file-name characters and having at most 18
        /// characters, the name must not match any entry in _curveNames. That list is filled only
        /// when a curve is copied.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [DorneBex.Mvvm.ViewModel.Validation.Required(AllowEmptyStrings = false, ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.MoistureCurveEditViewModel_this_Curve_name_required))]
        [FileName(ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.MoistureCurveEditViewModel_this_Name_contains_invalid_characters))]
        [MaxLength(18, ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.MoistureCurveEditViewModel_this_Name_exceeds_maximum_length))]
        [UniqueCurve(ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.MoistureCurveEditViewModel_this_A_moisture_curve_with_this_name_already_exists_))]
        private string _curveName;

        /// <summary>
        /// Stays empty unless the screen opens a copy, so UniqueCurve finds nothing to clash with
        /// in any other case.
        /// </summary>
        private List<string> _curveNames = new List<string>();
        private DeviceProperty _effectiveCupVolumeProperty;
        private DeviceProperty _emfProperty;
        /// <summary>
        /// _emSettings and _m2Settings are built in OnAppeared. ShowM2Settings and HideM2Settings
        /// swap them in and out of _settingsSource, and both throw if called before that.
        /// </summary>
        private List<DeviceSettingViewModel> _emSettings;
        private DeviceProperty _emVProperty;
        private DeviceProperty _emZProperty;

        [ObservableProperty] private string _error;
        private DeviceProperty _fullBucketWeightProperty;
        private DeviceProperty _fullChamberWeightProperty;

        private IGrainMeasurer _grainMeasurer;
        /// <summary>
        /// Set when a cell edit is committed. OnSelectedCellChanged uses it to decide whether to
        /// re-run SetupDataset.
        /// </summary>
        private bool _hasChanges;
        /// <summary>
        /// Set from message.IsNew on load. QuerySaveAndClose recomputes it before deciding whether
        /// to ask about saving.
        /// </summary>
        private bool _hasEdits;

        [ObservableProperty] private string _headerText;
        private DeviceProperty _insertCountProperty;
        [ObservableProperty] private bool _isCycling;
        [ObservableProperty] private bool _isEm;
        [ObservableProperty] private bool _isM2;
        /// <summary>
        /// True when there is no measurer or when its MoistureRequired is anything other than
        /// Required.
        /// </summary>
        private bool _isMoistureSensorOptional;
        private bool _isNewCurve;
        private bool _isScio;
        private DeviceProperty _m2OffsetProperty;
        private List<DeviceSettingViewModel> _m2Settings;
        private DeviceProperty _minimumWeightThresholdOverrideProperty;
        private IMoistureCurveConfigurable _moistureCurveConfigurable;

        private IChartValues _moisturePointChartValues;
        [ObservableProperty] private ObservableCollection<MoisturePointViewModel> _moisturePoints;
        /// <summary>
        /// Set through the callback passed to TryHide in Recalibrate. OnDisappeared clears it and
        /// then starts the recalibration.
        /// </summary>
        private bool _recalibratePending;

        [ObservableProperty] private bool _runningTare;
        private IScioApiClient _scioClient;
        private DeviceProperty _scioCropProperty;
        [ObservableProperty] private ObservableCollection<MoistureCurveSample> _samples = new ObservableCollection<MoistureCurveSample>();
        /// <summary>
        /// The index used by Cycle, AddMoisturePoint and DeleteMoisturePoint to find the point they
        /// work on.
        /// </summary>
        [ObservableProperty] private int _selectedMoisturePointIndex;
        [ObservableProperty] private MoisturePointViewModel _selectedPoint;
        [ObservableProperty] private bool _showChamberWeightColumn;
        [ObservableProperty] private bool _showConvertToM2;
        [ObservableProperty] private bool _showCopyDialogue;

        [ObservableProperty] private bool _showGraph;
        [ObservableProperty] private bool _showPrimaryMoisture;
        [ObservableProperty] private bool _showSecondaryMoisture;
        [ObservableProperty] private bool _showSettings;
        [ObservableProperty] private bool _showTestWeightColumn;
        private DeviceProperty _tempCompCoefProperty;
        [ObservableProperty] private MoistureCurveSampleColumns _visibleMoistureCurveSampleColumns;

        /// <summary>
        /// Keyed by the constituent name in lower case, so names that differ only in case share one
        /// property.
        /// </summary>
        protected Dictionary<string, DeviceProperty> ConstituentOffsetProperties { get; } = new Dictionary<string, DeviceProperty>();

        /// <summary>
        /// The value lives in CalibrationTempProperty, so this property and its settings row share
        /// it. The change events fire only when Equals reports a new value. The getter unboxes the
        /// property's Value as a double.
        /// </summary>
        public double CalibrationTemp
        {
            get => (double)CalibrationTempProperty.Value;
            set
            {
                if (!Equals(CalibrationTempProperty.Value, value))
                {
                    OnPropertyChanging();
                    CalibrationTempProperty.SetValue(value);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Prefixes the column label with the short unit text of the chamber weight.
        /// </summary>
        public string ChamberWeightText => ChamberWeightUnits + " " + Devices.Properties.Resource.ChamberWeight;

        public string ChamberWeightUnits
        {
            get
            {
                // Looks up the dependency named "ChamberWeight" on the measurer's test-weight
                // source. The lookup yields null when there is no measurer or no such dependency.
                var weightProperty = _grainMeasurer?.TestWeightDataSource.Dependencies
                    .FirstOrDefault(p => p.Name == "ChamberWeight");
                return ObjectExtensions.NullableFlatMap1(weightProperty, prop => DevicePropertyFormatter.ConvertToDisplayUnitsShort(prop.DevicePropertyUnits));
            }
        }

        public string CompensatedChamberVolumeText => $"{CompensatedChamberVolumeUnits} {Properties.Resource.MoistureCurveEditViewModel_EffectiveCupVolumeProperty_Compensated_Chamber_Volume}";

        /// <summary>
        /// Reading this creates EffectiveCupVolumeProperty on first use, if nothing has created it
        /// yet.
        /// </summary>
        public string CompensatedChamberVolumeUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(EffectiveCupVolumeProperty.DevicePropertyUnits);

        public IReadOnlyList<string> Constituents => _constituents;

        /// <summary>
        /// Stores its value in EmfProperty, with the same change check as CalibrationTemp. The
        /// EmfProperty row is shown only on devices whose TestWeightType is EM.
        /// </summary>
        public double EmF
        {
            get => (double)EmfProperty.Value;
            set
            {
                if (!Equals(EmfProperty.Value, value))
                {
                    OnPropertyChanging();
                    EmfProperty.SetValue(value);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Stores its value in EmVProperty, with the same change check as CalibrationTemp.
        /// </summary>
        public double EmV
        {
            get => (double)EmVProperty.Value;
            set
            {
                if (!Equals(EmVProperty.Value, value))
                {
                    OnPropertyChanging();
                    EmVProperty.SetValue(value);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Stores its value in EmZProperty, with the same change check as CalibrationTemp.
        /// </summary>
        public double EmZ
        {
            get => (double)EmZProperty.Value;
            set
            {
                if (!Equals(EmZProperty.Value, value))
                {
                    OnPropertyChanging();
                    EmZProperty.SetValue(value);
                    OnPropertyChanged();
                }
            }
        }

        public IReadOnlyList<DeviceSettingViewModel> Settings => _settings;

        /// <summary>
        /// Stores its value in TempCompCoefProperty. SaveCoefficientSettings and
        /// LoadUserEditedCurve both copy it into the curve.
        /// </summary>
        public double TempCompCoef
        {
            get => (double)TempCompCoefProperty.Value;
            set
            {
                if (!Equals(TempCompCoefProperty.Value, value))
                {
                    OnPropertyChanging();
                    TempCompCoefProperty.SetValue(value);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Unlike ChamberWeightUnits, this dereferences _grainMeasurer directly, so it expects
        /// OnAppeared to have set a measurer.
        /// </summary>
        public string TestWeightUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(_grainMeasurer.TestWeightDataSource.DevicePropertyUnits);

        public string WeightUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(_grainMeasurer.WeightDataSource.DevicePropertyUnits);

        /// <summary>
        /// Each of these properties is created on first access through ??= and then reused, so the
        /// wrapper, the settings row and the save code all read one instance. This one allows
        /// values from -255 to 255 and always uses Celsius.
        /// </summary>
        protected DeviceProperty CalibrationTempProperty => _calibrationTempProperty ??=
            new(
                "CalTemp",
                Properties.Resource.CalibrationTempColon,
                Properties.Resource.MoistureCurveEditViewModel_CalibrationTempProperty_The_probe_temperature_at_the_time_the_calibration_was_done__always_degrees_celsius_,
                null,
                new DecimalPropertyValueValidator(-255, 255, 2),
                new DecimalValueFormatter(3, 1),
                new DevicePropertyUnits(Unit.Celsius)
            );

        /// <summary>
        /// Allows values from 0 up to int.MaxValue. Its units name cubic centimeters and cubic
        /// inches.
        /// </summary>
        protected DeviceProperty EffectiveCupVolumeProperty => _effectiveCupVolumeProperty ??=
            new(
                "CupVol",
                Properties.Resource.MoistureCurveEditViewModel_EffectiveCupVolumeProperty_Compensated_Chamber_Volume,
                Properties.Resource.MoistureCurveEditViewModel_EffectiveCupVolumeProperty_The_effective_volume_of_the_test_weight_chamber__Calibrated_so_that_test_weights_can_better_match_a_referenced_standard,
                null,
                new DecimalPropertyValueValidator(0, int.MaxValue, 2),
                new DecimalValueFormatter(3, 3),
                new DevicePropertyUnits(Unit.CubicCentimeters, Unit.CubicCentimeters, Unit.CubicInches)
            );

        /// <summary>
        /// EmF, EmV and EmZ all allow -255 to 255 and have no unit. They are added as settings rows
        /// only when TestWeightType is EM.
        /// </summary>
        protected DeviceProperty EmfProperty =>
            _emfProperty ??= new DeviceProperty(
                "Emf",
                "EmF",
                Properties.Resource.MoistureCurveEditViewModel_EmfProperty_EM_Frequency_coefficient_to_use_when_computing_EM_Test_Weight,
                null,
                new DecimalPropertyValueValidator(-255, 255, 2),
                new DecimalValueFormatter(3, 1),
                new DevicePropertyUnits(Unit.None)
            );

        protected DeviceProperty EmVProperty =>
            _emVProperty ??= new DeviceProperty(
                "EmV",
                "EmV",
                Properties.Resource.MoistureCurveEditViewModel_EmVProperty_EM_Voltage_coefficient_to_use_when_computing_EM_Test_Weight,
                null,
                new DecimalPropertyValueValidator(-255, 255, 2),
                new DecimalValueFormatter(3, 1),
                new DevicePropertyUnits(Unit.None)
            );

        protected DeviceProperty EmZProperty =>
            _emZProperty ??= new DeviceProperty(
                "EmZ",
                "EmZ",
                Properties.Resource.MoistureCurveEditViewModel_EmZProperty_EMZ_coefficient_to_use_when_computing_EM_Test_Weight,
                null,
                new DecimalPropertyValueValidator(-255, 255, 2),
                new DecimalValueFormatter(3, 1),
                new DevicePropertyUnits(Unit.None)
            );

        /// <summary>
        /// Uses the shared weight validator, formatter and units from GrainGageDataUnits, the same
        /// as the chamber weight and minimum-weight override properties.
        /// </summary>
        protected DeviceProperty FullBucketWeightProperty =>
            _fullBucketWeightProperty ??= new DeviceProperty(
                "RefBucketWeight",
                Properties.Resource.MoistureCurveEditViewModel_FullBucketWeightProperty_Full_Bucket_Weight,
                Properties.Resource.MoistureCurveEditViewModel_FullBucketWeightProperty_The_reference_weight_used_to_consider_the_bucket_full__This_setting__along_with_the_trip_point__indicates_the_amount_of_weight_required_in_the_bucket_for_a_cycle_to_trip_,
                null,
                GrainGageDataUnits.WeightDataSourceValidator,
                GrainGageDataUnits.WeightDataSourceFormatter,
                GrainGageDataUnits.WeightDataSourceUnits
            );

        /// <summary>
        /// Loaded from the curve's FullChamberWeight. LoadUserEditedCurve writes it back only on
        /// devices without the MinimumWeightThresholdOverride chamber property.
        /// </summary>
        protected DeviceProperty FullChamberWeightProperty =>
            _fullChamberWeightProperty ??= new DeviceProperty(
                "RefChamberWeight",
                Properties.Resource.MoistureCurveEditViewModel_FullChamberWeightProperty_Full_Chamber_Weight,
                Properties.Resource.MoistureCurveEditViewModel_FullChamberWeightProperty_The_reference_weight_used_to_consider_the_chamber_full__This_setting__along_with_the_chamber_head_room__indicates_the_minimum_amount_of_weight_required_in_the_bucket_for_the_moisture_and_testweight_to_be_included_in_the_cycle_totals__Also__this_is_the_threshold_that_determines_if_there_is_enough_weight_to_trigger_additional_sub_cycles_if_the_max_sub_cycle_count_has_not_been_met_,
                null,
                GrainGageDataUnits.WeightDataSourceValidator,
                GrainGageDataUnits.WeightDataSourceFormatter,
                GrainGageDataUnits.WeightDataSourceUnits
            );

        /// <summary>
        /// A count from 0 to 3, with no formatter and no units.
        /// </summary>
        protected DeviceProperty InsertCountProperty =>
            _insertCountProperty ??= new DeviceProperty(
                "RefInsertCountProperty",
                Properties.Resource.ChamberInserts,
                Properties.Resource.The_number_of_inserts_present_in_the_chamber_Description,
                null,
                new NumericPropertyValueValidator(0, 3),
                null,
                null
            );

        /// <summary>
        /// This one is not lazy. InitializeGrainModelDeviceProperty builds it, so it is null until
        /// OnAppeared has awaited that call. OnAppeared reads it right afterwards.
        /// </summary>
        protected DeviceProperty M2GrainModelProperty { get; private set; }

        /// <summary>
        /// The range is the full float range because LoadUserEditedCurve narrows the value to float
        /// when it stores M2Offset.
        /// </summary>
        protected DeviceProperty M2OffsetProperty =>
            _m2OffsetProperty ??= new DeviceProperty(
                "RefM2OffsetProperty",
                Properties.Resource.MoistureCurveEditViewModel_M2OffsetProperty_H2_Moisture_2_0_Adjustment_Coefficient,
                Properties.Resource.MoistureCurveEditViewModel_M2OffsetProperty_The_calibration_factor_used_for_H2_Moisture_2_0_moisture_calculation__Generated_by_the_chamber_calibration_wizard_,
                null,
                new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 3),
                new DecimalValueFormatter(3, 3),
                null
            );

        /// <summary>
        /// Seeded from the curve's FullChamberWeight. When the device exposes
        /// MinimumWeightThresholdOverride in its chamber info, LoadUserEditedCurve saves this value
        /// back into FullChamberWeight.
        /// </summary>
        protected DeviceProperty MinimumWeightThresholdOverride =>
            _minimumWeightThresholdOverrideProperty ??= new DeviceProperty(
                "RefMinWeightOverride",
                Devices.Properties.Resource.MinimumWeightThresholdOverrideProperty,
                Devices.Properties.Resource.MinimumWeightThresholdOverrideProperty_Description,
                null,
                GrainGageDataUnits.WeightDataSourceValidator,
                GrainGageDataUnits.WeightDataSourceFormatter,
                GrainGageDataUnits.WeightDataSourceUnits
            );

        /// <summary>
        /// The pick list starts empty. OnAppeared clears it and adds the current crop, and
        /// RefreshScioModels adds the crops the client reports.
        /// </summary>
        protected DeviceProperty ScioCropProperty =>
            _scioCropProperty ??= new DeviceProperty(
                "RefScioCrop",
                Properties.Resource.SCiO_Crop,
                Properties.Resource.The_crop_model_to_use_for_SCiO_sensor_scans_,
                null,
                new StringPropertyValueValidator(),
                new StringPickList(Array.Empty<string>()),
                null
            );

        /// <summary>
        /// Allows -255 to 255 and is formatted with four decimal places.
        /// </summary>
        protected DeviceProperty TempCompCoefProperty =>
            _tempCompCoefProperty ??= new DeviceProperty(
                "TempCoef",
                Properties.Resource.MoistureCurveEditViewModel_TempCompCoefProperty_Temperature_Coefficient,
                Properties.Resource.MoistureCurveEditViewModel_TempCompCoefProperty_The_moisture_blade_temperature_coefficient,
                null,
                new DecimalPropertyValueValidator(-255, 255, 2),
                new DecimalValueFormatter(3, 4),
                new DevicePropertyUnits(Unit.None)
            );

        /// <summary>
        /// LoadMoisturePointArrayAndCheckValidity replaces this with a new empty ChartValues on
        /// every validation pass, so the chart always shows the latest points.
        /// </summary>
        public IChartValues MoisturePointChartValues
        {
            get => _moisturePointChartValues;
            private set => SetProperty(ref _moisturePointChartValues, value);
        }

        /// <summary>
        /// Builds M2GrainModelProperty. The validator gets the available grain models and the pick
        /// list gets the supported ones. Without a provider, both lists are the GrainModel enum
        /// values after the leading None entries.
        /// </summary>
        private async Task InitializeGrainModelDeviceProperty(IGrainTypeInformationProvider grainTypeInformationProvider)
        {
            IEnumerable<GrainTypeInformation> availableModelTypeInformation;
            IEnumerable<GrainTypeInformation> supportedModelTypeInformation;
            if (grainTypeInformationProvider == null)
            {
                // SkipWhile drops only the leading None entries. Any later entries of that
                // value would be kept.
                var grainModelValues = Enum.GetValues(typeof(GrainModel)).Cast<GrainModel>();
                // Zip pairs each enum value with the invariant name at the same position, so each
                // value keeps its own name.
                var grainModelNames = grainModelValues.Select(v => v.GetInvariantName());
                var grainTypeInformation = grainModelValues.Zip(grainModelNames, (value, invariantName) => new { value, invariantName })
                    .SkipWhile(p => p.value == GrainModel.None)
                    .Select(p => new GrainTypeInformation(p.value, p.invariantName))
                    .ToList();
                availableModelTypeInformation = grainTypeInformation;
                supportedModelTypeInformation = grainTypeInformation;
            }
            else
            {
                // The provider's query is awaited before its two lists are read.
                await grainTypeInformationProvider.QueryMoistureGrainTypeInformation()
                    .ConfigureAwait(false);

                availableModelTypeInformation = grainTypeInformationProvider.AvailableGrainTypeInformation;
                supportedModelTypeInformation = grainTypeInformationProvider.SupportedGrainTypeInformation;
            }

            M2GrainModelProperty = new DeviceProperty(
                "RefM2GrainModelProperty",
                Properties.Resource.MoistureCurveEditViewModel_M2GrainModelProperty_H2_Moisture_2_0_Grain_Model,
                Properties.Resource.MoistureCurveEditViewModel_M2GrainModelProperty_The_grain_model_used_for_H2_Moisture_2_0_calculation__Set_to_the_type_of_Grain_being_harvested_,
                null,
                new GrainModelValidator(
                    availableModelTypeInformation,
                    true
                ),
                new GrainModelPickList(supportedModelTypeInformation),
                null
            );
        }

        /// <summary>
        /// Passes null arrays, so the points are validated and the chart values are reset to empty,
        /// but no points are added back to the chart.
        /// </summary>
        public Task<bool> CheckMoisturePointValidity()
        {
            return LoadMoisturePointArrayAndCheckValidity(null, null);
        }

        /// <summary>
        /// Runs inside one Edit, so the bound list gets a single change set. That set removes the
        /// M2 rows and adds any EM rows that are missing. The columns then switch to the EM set,
        /// the secondary moisture column is shown instead of the primary one, and the graph is
        /// allowed again.
        /// </summary>
        [RelayCommand]
        public void HideM2Settings()
        {
            _settingsSource.Edit(s =>
            {
                _m2Settings.ForEach(setting => s.Remove(setting));

                foreach (var emSetting in _emSettings)
                {
                    if (!s.Contains(emSetting))
                    {
                        s.Add(emSetting);
                    }
                }
            });

            SetVisibleMoistureCurveColumns(EMColumns);

            ShowPrimaryMoisture = false;
            ShowSecondaryMoisture = true;

            CanShowGraph = true;
        }

        /// <summary>
        /// The order of steps matters here. M2GrainModelProperty must exist before its value is
        /// set. IsM2 reads that value just after it is set. _curveNames must be filled before the
        /// copy's name is assigned, so the uniqueness check sees it.
        /// </summary>
        public override async Task OnAppeared(MoistureCurveEditMessage message)
        {
            await base.OnAppeared(message)
                .ConfigureAwait(false);

            // Samples is bound to the view, so this local function runs through the dispatcher.
            void LoadSamples()
            {
                Samples.AddRange(message.MoistureCalibrationSamples);
            }

            // The screen edits the result of MoistureCurve.Copy rather than message.MoistureCurve
            // itself.
            _currentCurve = MoistureCurve.Copy(message.MoistureCurve);
            // New curves start out counted as edited. QuerySaveAndClose recomputes the flag, and
            // there a curve the configurable does not hold also counts as edited.
            _hasEdits = message.IsNew;
            _isNewCurve = message.IsNew;

            var isCopy = message.IsCopy;

            // When the curve or the configurable is missing, an error is shown and the screen
            // closes before any property is touched.
            if (_currentCurve == null)
            {
                await UserNotification.ShowError(Properties.Resource.MoistureCurveEditViewModel_OnLightboxLoad_Failed_to_load_the_moisture_curve_edit_screen_because_required_data_was_not_provided_, "Mirus")
                    .ConfigureAwait(false);
                await Close()
                    .ConfigureAwait(false);
                return;
            }

            _moistureCurveConfigurable = message.Configurable;
            if (_moistureCurveConfigurable == null)
            {
                await UserNotification.ShowError(Properties.Resource.MoistureCurveEditViewModel_OnLightboxLoad_Failed_to_load_the_moisture_curve_edit_screen_because_required_data_was_not_provided_, "Mirus")
                    .ConfigureAwait(false);
                await Close()
                    .ConfigureAwait(false);
                return;
            }

            // When the configurable is not an IGrainTypeInformationProvider, the cast yields null
            // and the grain model list comes from the enum.
            await InitializeGrainModelDeviceProperty(_moistureCurveConfigurable as IGrainTypeInformationProvider)
                .ConfigureAwait(false);

            CanRecalibrate = _moistureCurveConfigurable?.Calibrator is IChamberCalibrator;

            _grainMeasurer = message.GrainMeasurer;
            // Evaluates to false when there is no measurer, because a null MoistureRequired never
            // equals Required.
            ShowChamberWeightColumn = _grainMeasurer?.MoistureRequired == MoistureRequirementType.Required;
            ShowTestWeightColumn = ShowChamberWeightColumn;

            // On first load this builds MoisturePoints from the curve, which also hooks up
            // CollectionChanged, and then validates the points and draws them.
            await SetupDataset()
                .ConfigureAwait(false);

            // These setters push the curve's values into the shared DeviceProperty instances and
            // raise change notifications for the view.
            CalibrationTemp = _currentCurve.CalibrationTemperature;
            EmF = _currentCurve.EMFCoefficient;
            EmV = _currentCurve.EMVCoefficient;
            EmZ = _currentCurve.EMZCoefficient;
            TempCompCoef = _currentCurve.TemperatureCoefficient;

            await FullChamberWeightProperty.SetValueAsync(_currentCurve.FullChamberWeight).ConfigureAwait(false);
            // Both the chamber weight and the minimum-weight override start from the curve's
            // FullChamberWeight.
            await MinimumWeightThresholdOverride.SetValueAsync(_currentCurve.FullChamberWeight).ConfigureAwait(false);
            await FullBucketWeightProperty.SetValueAsync(_currentCurve.FullBucketWeight).ConfigureAwait(false);
            await EffectiveCupVolumeProperty.SetValueAsync(_currentCurve.EffectiveCupVolume).ConfigureAwait(false);
            await InsertCountProperty.SetValueAsync(_currentCurve.ChamberInsertsCount)
                .ConfigureAwait(false);
            await M2GrainModelProperty.SetValueAsync(_currentCurve.M2GrainModel).ConfigureAwait(false);
            // A NaN offset is shown as 0, so the settings row starts with a valid number.
            await M2OffsetProperty.SetValueAsync(float.IsNaN(_currentCurve.M2Offset) ? 0 : _currentCurve.M2Offset).ConfigureAwait(false);
            // A curve is SCiO when it names a crop. Otherwise it is M2 when its grain model is not
            // None, and EM in every other case. Exactly one of these applies.
            _isScio = !string.IsNullOrWhiteSpace(_currentCurve.ScioCrop);

            IsM2 = !_isScio && (GrainModel)M2GrainModelProperty.Value != GrainModel.None;
            IsEm = !_isScio && !IsM2;
            _isMoistureSensorOptional = _grainMeasurer?.MoistureRequired != MoistureRequirementType.Required;
            // Offered only for EM curves on a device that requires moisture and has a test weight.
            // For example, MoistureRequired Required with TestWeightType EM gives true, while
            // TestWeightType None gives false.
            ShowConvertToM2 = IsEm && !_isMoistureSensorOptional && _grainMeasurer != null && _grainMeasurer.TestWeightType != TestWeightType.None;

            // A curve that is not Scio stores the literal "None" in the crop property.
            // LoadUserEditedCurve maps "None" back to an empty ScioCrop.
            var scioCrop = _isScio ? _currentCurve.ScioCrop : "None";
            await ScioCropProperty.SetValueAsync(scioCrop).ConfigureAwait(false);

            // The pick list is cleared on every appearance. The model refresh runs in the
            // background through SafeFireAndForget, so OnAppeared carries on without waiting for
            // it. The current crop is then added if it is missing, so the pick list holds the
            // value the property is set to.
            if (ScioCropProperty.Formatter is StringPickList pickList)
            {
                pickList.PickListValues.Clear();
                if (_grainMeasurer is IScioDevice scioDevice && scioDevice.ScioEnabled)
                {
                    _scioClient = scioDevice.ApiClient;
                    if (_scioClient != null)
                    {
                        RefreshScioModels(pickList).SafeFireAndForget();
                    }
                }

                if (!pickList.PickListValues.Contains(scioCrop))
                {
                    pickList.PickListValues.Add(scioCrop);
                }
            }

            // Through OnCurveNameChanged this also sets HeaderText and re-checks the commands, and
            // the validation attributes on the field run.
            CurveName = _currentCurve.Name;
            Logger.LogDebug("Loading moisture curve edit view model. TestWeightType: {TestWeightType}.",
                _grainMeasurer.TestWeightType);

            // Both lists are built on each appearance from the lazily created properties. At most
            // one of them is in _settingsSource at a time.
            _emSettings = new List<DeviceSettingViewModel>(
                new[]
                {
                    DeviceSettingViewModel.GetViewModel(CalibrationTempProperty, loggerFactory: _loggerFactory),
                    DeviceSettingViewModel.GetViewModel(TempCompCoefProperty, loggerFactory: _loggerFactory)
                }
            );
            _m2Settings = new List<DeviceSettingViewModel>(
                new[]
                {
                    DeviceSettingViewModel.GetViewModel(M2GrainModelProperty, loggerFactory: _loggerFactory),
                    DeviceSettingViewModel.GetViewModel(M2OffsetProperty, loggerFactory: _loggerFactory)
                }
            );

            // The rows depend on the device. An EM test weight gets the three EM coefficients. A
            // ComponentContainer exposing MinimumWeightThresholdOverride in its chamber info gets
            // bucket weight and the override. Other devices with a test weight get the chamber
            // rows and may get the crop row.
            if (_grainMeasurer.TestWeightType == TestWeightType.EM)
            {
                _settingsSource.Add(DeviceSettingViewModel.GetViewModel(EmfProperty, loggerFactory: _loggerFactory));
                _settingsSource.Add(DeviceSettingViewModel.GetViewModel(EmVProperty, loggerFactory: _loggerFactory));
                _settingsSource.Add(DeviceSettingViewModel.GetViewModel(EmZProperty, loggerFactory: _loggerFactory));
            }
            else if (_grainMeasurer is ComponentContainer componentContainer &&
                     componentContainer.FindInfoByPropertyName("MinimumWeightThresholdOverride", ReservedPropertyGroupings.ChamberInfoGrouping) != null)
            {
                _settingsSource.Add(DeviceSettingViewModel.GetViewModel(FullBucketWeightProperty, loggerFactory: _loggerFactory));
                _settingsSource.Add(DeviceSettingViewModel.GetViewModel(MinimumWeightThresholdOverride, loggerFactory: _loggerFactory));
            }
            else if (_grainMeasurer.TestWeightType != TestWeightType.None)
            {
                // The four chamber rows are added only when no module name contains "BDS". All
                // returns true for an empty module list, so a device without modules gets them.
                if (_grainMeasurer is IDevice device && device.DeviceModules.All(m => !m.ModuleName.Contains("BDS")))
                {
                    _settingsSource.Add(DeviceSettingViewModel.GetViewModel(EffectiveCupVolumeProperty, loggerFactory: _loggerFactory));
                    _settingsSource.Add(DeviceSettingViewModel.GetViewModel(FullChamberWeightProperty, loggerFactory: _loggerFactory));
                    _settingsSource.Add(DeviceSettingViewModel.GetViewModel(FullBucketWeightProperty, loggerFactory: _loggerFactory));
                    _settingsSource.Add(DeviceSettingViewModel.GetViewModel(InsertCountProperty, loggerFactory: _loggerFactory));
                }

                // The crop row is added only for Scio curves on a device where some module name
                // contains "DSP".
                if (_grainMeasurer is IDevice { DeviceModules: var deviceModules } && deviceModules.Any(m => m.ModuleName.Contains("DSP")) && _isScio)
                {
                    _settingsSource.Add(DeviceSettingViewModel.GetViewModel(ScioCropProperty, loggerFactory: _loggerFactory));
                }
            }

            // The graph is offered only for EM curves. For Scio and M2 curves it starts hidden,
            // which also shows the settings panel.
            CanShowGraph = !_isScio && !IsM2;
            ShowGraph = CanShowGraph;
            ShowPrimaryMoisture = true;

            // An M2 curve gets the M2 rows and columns through ShowM2Settings. A Scio curve gets
            // only the Scio columns, with neither the EM nor the M2 rows. An EM curve gets the EM
            // rows.
            if (IsM2)
            {
                ShowM2Settings();
                SetVisibleMoistureCurveColumns(M2Columns);
            }
            else if (_isScio)
            {
                SetVisibleMoistureCurveColumns(ScioColumns);
            }
            else
            {
                _settingsSource.AddRange(_emSettings);
                SetVisibleMoistureCurveColumns(EMColumns);
            }

            // For a copy, the existing names are loaded first, so the proposed copy name is
            // checked against them when it is assigned. The copy dialog is then shown, and it
            // disables most commands until SaveCopyOptions closes it.
            if (isCopy)
            {
                _curveNames = _moistureCurveConfigurable.GetAvailableMoistureCurveNames().ToList();
                CurveName = string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resource.AppendCopyFormat, _currentCurve.Name);
                ShowCopyDialogue = true;
            }

            if (message.MoistureCalibrationSamples != null)
            {
                // Invoke keeps the AddRange on the dispatcher thread. The change notification for
                // Samples is raised afterwards so bindings re-read it.
                _dispatcher.Invoke(LoadSamples);

                OnPropertyChanged(nameof(Samples));
            }

            if (_grainMeasurer is IHMGrainGage grainGage)
            {
                // Lets the device start a cycle on its own. The handler is detached in
                // OnDisappeared and in Dispose.
                grainGage.CycleRequested += WhenCycleRequested;
            }

            //inspect and handle for glean
            if (_grainMeasurer is IHMGleanable gleanable)
            {
                try
                {
                    // IsCycling stays true while ExitGlean runs, so every command gated by
                    // CanCycle or CanSelectOk is disabled. The finally block resets it even if
                    // ExitGlean throws.
                    IsCycling = true;
                    await gleanable.ExitGlean().ConfigureAwait(false);
                }
                finally
                {
                    IsCycling = false;
                }
            }

            // Runs last, so the enabled state of the commands reflects everything loaded above.
            InvalidateCommands();
        }

        /// <summary>
        /// The cycle handler is detached first, and then the curve list is told to refresh. A
        /// pending recalibration starts only after the base method has finished. The flag is
        /// cleared before the await, so a second disappearance cannot start it twice.
        /// </summary>
        public override async Task OnDisappeared(MoistureCurveEditMessage message)
        {
            if (_grainMeasurer is IHMGrainGage grainGage)
            {
                grainGage.CycleRequested -= WhenCycleRequested;
            }

            WeakReferenceMessenger.Default.Send(new GenericMessage<string>("RefreshMoistureCurves"));

            await base.OnDisappeared(message).ConfigureAwait(false);

            if (_recalibratePending)
            {
                _recalibratePending = false;
                await LaunchRecalibration().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// After a committed cell edit, moving to another cell re-runs validation and redraws the
        /// chart.
        /// </summary>
        [RelayCommand]
        public Task OnSelectedCellChanged()
        {
            if (_hasChanges)
            {
                return SetupDataset();
            }

            _hasChanges = false;

            return Task.CompletedTask;
        }

        /// <summary>
        /// The counterpart of HideM2Settings. It removes the EM rows and adds any M2 rows that are
        /// missing in one Edit, then switches to the M2 columns and the primary moisture column.
        /// Turning off CanShowGraph also hides the graph.
        /// </summary>
        [RelayCommand]
        public void ShowM2Settings()
        {
            _settingsSource.Edit(s =>
            {
                _emSettings.ForEach(setting => s.Remove(setting));

                foreach (var m2Setting in _m2Settings.Where(setting => !s.Contains(setting)))
                {
                    s.Add(m2Setting);
                }
            });

            SetVisibleMoistureCurveColumns(M2Columns);

            ShowPrimaryMoisture = true;
            ShowSecondaryMoisture = false;

            CanShowGraph = false;
        }

        /// <summary>
        /// The cycle handler is detached here as well, so a screen that is disposed without
        /// OnDisappeared does not stay subscribed to the device.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (_grainMeasurer is IHMGrainGage grainGage)
            {
                grainGage.CycleRequested -= WhenCycleRequested;
            }
        }

        /// <summary>
        /// When a point other than the last is selected, a new point is inserted before it. At
        /// index 0 the new point is (0,0). Elsewhere it is the midpoint of the selected point and
        /// the one before it, rounded to 3 decimals. For example, (10,1.2) followed by a selected
        /// (20,2.0) inserts (15,1.6) between them.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAddMoisturePoint))]
        private void AddMoisturePoint()
        {
            MoisturePoints ??= new ObservableCollection<MoisturePointViewModel>();
            if (MoisturePoints.Count >= SelectedMoisturePointIndex && SelectedMoisturePointIndex >= 0 && SelectedPoint != null)
            {
                // When the last point is selected, this test fails and the code falls through, so
                // the new point is appended instead of inserted.
                if (SelectedMoisturePointIndex >= 0 && SelectedMoisturePointIndex < MoisturePoints.Count - 1)
                {
                    double Moisture, Voltage;
                    if (SelectedMoisturePointIndex == 0)
                    {
                        Moisture = 0;
                        Voltage = 0;
                    }
                    else
                    {
                        Moisture = Math.Round((SelectedPoint.Moisture + MoisturePoints[SelectedMoisturePointIndex - 1].Moisture) / 2, 3);
                        Voltage = Math.Round((SelectedPoint.Voltage + MoisturePoints[SelectedMoisturePointIndex - 1].Voltage) / 2, 3);
                    }

                    MoisturePointViewModel newMoisturePoint = new MoisturePointViewModel(
                        Moisture,
                        Voltage);
                    if (!MoisturePoints.Contains(newMoisturePoint))
                    {
                        int selectedValue = SelectedMoisturePointIndex;
                        MoisturePoints.Insert(SelectedMoisturePointIndex, newMoisturePoint);
                        // The selected index is restored after Insert, so the selection stays at
                        // the same index, which now holds the new point.
                        SelectedMoisturePointIndex = selectedValue;
                        return;
                    }
                }
            }

            // When nothing was inserted, a point is appended. It is (0,0) when Contains reports no
            // such point. Otherwise its moisture starts at the last point's moisture and is raised
            // by 1 until Contains reports it as new. With a last moisture of 25, the new point's
            // moisture is 26 unless that is taken.
            MoisturePointViewModel moisturePoint = new MoisturePointViewModel(0, 0);
            if (!MoisturePoints.Contains(moisturePoint))
            {
                MoisturePoints.Add(moisturePoint);
            }
            else
            {
                if (MoisturePoints.Count > 0)
                {
                    //Set equal to last point value, makes it easier to increment by 1 until its unique
                    MoisturePointViewModel lastPoint = MoisturePoints.Last();
                    moisturePoint.Moisture = lastPoint.Moisture;
                }
                do
                {
                    moisturePoint.Moisture += 1.0;
                }
                while (MoisturePoints.Contains(moisturePoint));
                MoisturePoints.Add(moisturePoint);
            }

            SelectedPoint = MoisturePoints.LastOrDefault();
        }

        /// <summary>
        /// A list of 22 points blocks adding. A null list allows adding, because a null count
        /// compared with 22 gives false.
        /// </summary>
        private bool CanAddMoisturePoint() => !ShowCopyDialogue && !(MoisturePoints?.Count >= 22);

        /// <summary>
        /// Cancelling the save prompt only re-validates and redraws the current points.
        /// </summary>
        private Task CancelWarning()
        {
            return SetupDataset();
        }

        /// <summary>
        /// Runs the device's calibration cycle for the selected point under a cancellable progress
        /// message. WaitAsync stops waiting when the user cancels, without awaiting the cycle
        /// itself any further. Afterwards the selected point is replaced or, on failure, removed.
        /// Either change raises CollectionChanged, which re-validates the points.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCycle))]
        private async Task Cycle()
        {
            Error = string.Empty;
            IsCycling = true;

            await using var progressMessage = await ProgressMessage.ShowAsync(Properties.Resource.MoistureCurveEditViewModel_Cycle_Cycling, cancellationTokenSource: new CancellationTokenSource())
                .ConfigureAwait(false);

            try
            {
                // The device runs its calibration cycle; the moisture and the blade voltage it
                // measured are then read back from its moisture and voltage properties.
                try
                {
                    await _moistureCurveConfigurable.RunCalibrationCycle().WaitAsync(progressMessage.CancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException e)
                {
                    // A user cancel only reports that cycling was cancelled. Any other
                    // cancellation is reported as a warning with its message and stack trace.
                    if (progressMessage.IsCancelled)
                    {
                        UserNotificationPost.SendNormal(Properties.Resource.CalibrationWizardViewModel_OnCycleRequest_Cycling_cancelled_, Properties.Resource.MoistureCurveEditViewModel_Cycle_Cycling);
                    }
                    else
                    {
                        UserNotificationPost.SendWarning(string.Format(Properties.Resource.CycleProcessor_ProcessCycleRequest_Unexpected_Operation_Canceled_Exception___0_____1_____2_____, e.Message, e.StackTrace,
                            e.InnerException?.Message ?? ""), Properties.Resource.MoistureCurveEditViewModel_Cycle_Cycling);
                    }

                    Error = string.Empty;
                    return;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Unexpected exceptions occurred during Moisture Point Calibration.");

                    UserNotificationPost.SendError(
                        string.Format(Properties.Resource.CycleProcessor_MoistureCalibrationCycle_Unexpected_InvalidOperationExceptions_occurred___0_____1____Stack_Trace______2_, e.Message, e.InnerException?.Message, e.StackTrace),
                        Properties.Resource.MoistureCurveEditViewModel_Cycle_Cycling);
                    Error = string.Empty;
                    return;
                }

                // A missing moisture value falls back to -1000, which takes the failure branch
                // below. A missing voltage falls back to 0. Both are converted with the invariant
                // culture.
                double moistureResult = Convert.ToDouble(_moistureCurveConfigurable.MoistureDataSource.Value ?? -1000d, System.Globalization.CultureInfo.InvariantCulture);
                double voltage = Convert.ToDouble(_moistureCurveConfigurable.MoistureVoltageProperty.Value ?? 0d, System.Globalization.CultureInfo.InvariantCulture);

                // A moisture result at or below -1000 (or none) means the point cannot be
                // calibrated. The point under calibration is then removed.
                if (moistureResult <= -1000)
                {
                    Error = Properties.Resource.MoistureCurveEditViewModel_Cycle_Unable_to_calibrate_at_this_point;
                    MoisturePoints.RemoveAt(SelectedMoisturePointIndex);
                }
                else
                {
                    MoisturePoints[SelectedMoisturePointIndex] = new MoisturePointViewModel(moistureResult, voltage);
                }
            }
            finally
            {
                IsCycling = false;
            }
        }

        /// <summary>
        /// Also gates Tare and, through CanExecuteRecalibrate, Recalibrate. The checks run in
        /// order: the copy dialog, a disabled device, a running cycle, and then CanSelectOk. As a
        /// side effect, Error is cleared whenever CanSelectOk passes.
        /// </summary>
        private bool CanCycle()
        {
            if (ShowCopyDialogue)
            {
                return false;
            }

            if (_grainMeasurer is IEnableable { IsEnabled: false })
            {
                return false;
            }

            if (IsCycling)
            {
                return false;
            }

            bool selectOkSelectable = CanSelectOk();
            if (selectOkSelectable)
            {
                Error = string.Empty;
            }

            return selectOkSelectable;
        }

        /// <summary>
        /// Deleting needs a selected point and no open copy dialog.
        /// </summary>
        private bool CanDeleteMoisturePoint() => !ShowCopyDialogue && SelectedPoint != null;

        private bool CanExecuteRecalibrate() => CanRecalibrate && CanCycle();

        /// <summary>
        /// An empty settings list counts as valid. A null Settings does too, through the ?? true.
        /// </summary>
        private bool CanSaveCoefficientSettings() => Settings?.All(setting => !setting.IsInvalid) ?? true;

        /// <summary>
        /// The copy dialog can be confirmed only with no current error, a name that is not blank
        /// and a loaded curve.
        /// </summary>
        private bool CanSaveCopyOptions()
        {
            return string.IsNullOrEmpty(Error) && !string.IsNullOrWhiteSpace(CurveName) && _currentCurve != null;
        }

        /// <summary>
        /// OK needs no open copy dialog, a passing validation pass, at least two points, no tare or
        /// cycle running, all settings valid, and a curve type the configurable accepts. The checks
        /// from the coefficient check onward also write a message to Error.
        /// </summary>
        private bool CanSelectOk()
        {
            if (ShowCopyDialogue)
            {
                return false;
            }

            if (_arePointsInvalid)
            {
                return false;
            }

            if (!(MoisturePoints?.Count >= 2))
            {
                return false;
            }

            if (RunningTare)
            {
                return false;
            }

            if (IsCycling)
            {
                return false;
            }

            // The first point must be (0,0) within double.Epsilon. For example, a first point of
            // (0, 0.001) blocks OK.
            if (Math.Abs(MoisturePoints.First().Moisture - 0) > double.Epsilon ||
                Math.Abs(MoisturePoints.First().Voltage - 0) > double.Epsilon)
            {
                return false;
            }

            if (!CanSaveCoefficientSettings())
            {
                Error = Properties.Resource.MoistureCurveEditViewModel_CanSelectOk_Invalid_coefficient;
                return false;
            }

            if (Settings is not null)
            {
                var invalidSetting = Settings.FirstOrDefault(s => s.IsInvalid);
                if (invalidSetting is not null)
                {
                    Error = Properties.Resource.MoistureCurveEditViewModel_CanSelectOk_Invalid_value_for_ + invalidSetting.Name;
                    return false;
                }
            }

            if (!_moistureCurveConfigurable.ValidateCurveType(_currentCurve))
            {
                // The message names the type the selected curve is meant for: SCiO when the curve
                // is Scio, otherwise EM.
                Error = string.Format(Properties.Resource.MoistureCurveEditViewModel_SelectedCalibrationIntendedFor__0__ErrorMessage, _currentCurve.IsScio ? "SCiO" : "EM");
                return false;
            }

            Error = string.Empty;
            return true;
        }

        private Task Close()
        {
            return Message.TryHide();
        }

        /// <summary>
        /// Handles Backspace when the caret is right after the first character and a '.' follows
        /// it. For example, "5.25" becomes ".25". Marking the key as handled stops the default
        /// Backspace from deleting anything further.
        /// </summary>
        [RelayCommand]
        private void DataGridKeyDown(KeyPressArgs args)
        {
            if (args != null && args.Key == Key.Back)
            {
                if (args.OriginalSource is not TextBox box)
                {
                    return;
                }

                if (box is not null)
                {
                    if (box.CaretIndex == 1)
                    {
                        if (box.Text is { Length: > 1 } && box.Text[box.CaretIndex] == '.')
                        {
                            var updatedText = box.Text[box.CaretIndex..];

                            // Attaches a one-time handler that marks the TextChanged raised by the
                            // assignment below as handled and then detaches itself.
                            box.TextChanged += OnTextInput;
                            box.Text = updatedText;
                            args.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the selected point and restores the old index only if it is still inside the
        /// list. For example, deleting index 4 of 5 points leaves 4 points, so that index is not
        /// restored.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeleteMoisturePoint))]
        private void DeleteMoisturePoint()
        {
            int selectedMoisturePointIndex = SelectedMoisturePointIndex;
            MoisturePoints!.Remove(SelectedPoint!);
            if (MoisturePoints!.Count > selectedMoisturePointIndex)
            {
                SelectedMoisturePointIndex = selectedMoisturePointIndex;
            }
        }

        /// <summary>
        /// Re-activates _currentCurve as it stands and reloads every property from it, and then
        /// asks the curve list to refresh. A progress message is shown only when the device reports
        /// itself disabled, and it is disposed in the finally block. Exceptions are rethrown
        /// wrapped, with the original as the inner exception.
        /// </summary>
        private Task DiscardChanges()
        {
            ProgressMessage? progressMessage = null;

            async Task WorkToDispose()
            {
                try
                {
                    if (_grainMeasurer is IEnableable { IsEnabled: false })
                    {
                        progressMessage = await ProgressMessage.ShowAsync(Properties.Resource.MoistureCurveEditViewModel_LoadingMoistureCurve)
                            .ConfigureAwait(false);
                    }

                    await LoadMoistureCurve()
                        .ConfigureAwait(false);

                    WeakReferenceMessenger.Default.Send(new GenericMessage<string>("RefreshMoistureCurves"));
                }
                catch (Exception e)
                {
                    throw new(e.Message, innerException: e);
                }
                finally
                {
                    if (progressMessage is not null)
                    {
                        await progressMessage.DisposeAsync()
                            .ConfigureAwait(false);
                    }
                }
            }

            return WorkToDispose();
        }

        /// <summary>
        /// Wraps each MoisturePoint of the curve in a view model, keeping their order.
        /// </summary>
        private ObservableCollection<MoisturePointViewModel> GetMoisturePointViewModelCollection(Collection<MoisturePoint> moisturePoints)
        {
            return new ObservableCollection<MoisturePointViewModel>(
                from point in moisturePoints
                select new MoisturePointViewModel(point)
            );
        }

        /// <summary>
        /// Returns the cached property for the lower-case name, or creates one. Each word separated
        /// by whitespace is title-cased, so "crude protein" gives "Crude Protein" followed by the
        /// Offset resource text. That text is also the property's Name, which LoadUserEditedCurve
        /// matches against the settings rows.
        /// </summary>
        private DeviceProperty GetOrCreateConstituentOffsetProperty(string constituentName)
        {
            var constituentNameLowercase = constituentName.ToLowerInvariant();
            if (ConstituentOffsetProperties.TryGetValue(constituentNameLowercase, out var property))
            {
                return property;
            }

            var titleCaseConstituentName = string.Join(' ', constituentName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
            var offsetName = $"{titleCaseConstituentName} {Properties.Resource.Offset}";
            var offsetDescription = string.Format(Properties.Resource.MoistureCurveEditViewModel_ConstituentOffsetPropertyDescription, titleCaseConstituentName.ToLowerInvariant());

            var constituentProperty = new DeviceProperty(
                offsetName,
                offsetName,
                offsetDescription,
                null,
                new DecimalPropertyValueValidator(-255, 255, 2),
                new DecimalValueFormatter(3, 1),
                new DevicePropertyUnits(Unit.None)
            );
            ConstituentOffsetProperties[constituentNameLowercase] = constituentProperty;

            return constituentProperty;
        }

        /// <summary>
        /// Every command that has a CanExecute is re-checked here. The change hooks call this
        /// method after any state that feeds those checks changes.
        /// </summary>
        private void InvalidateCommands()
        {
            CycleCommand.InvalidateCanExecute();
            DeleteMoisturePointCommand.InvalidateCanExecute();
            AddMoisturePointCommand.InvalidateCanExecute();
            OkCommand.InvalidateCanExecute();
            RecalibrateCommand.InvalidateCanExecute();
            SaveCoefficientSettingsCommand.InvalidateCanExecute();
            SaveCopyOptionsCommand.InvalidateCanExecute();
            TareCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// If the configurable's active curve differs from _currentCurve in name or ScioCrop,
        /// _currentCurve is activated first, under a progress message. Recalibration then starts,
        /// and the calibrator screen opens with a callback that restarts recalibration on the same
        /// curve. The cast relies on CanRecalibrate, which gates Recalibrate.
        /// </summary>
        private async Task LaunchRecalibration()
        {
            Logger.LogInformation("Recalibrating {Curve}", _currentCurve);

            if (_moistureCurveConfigurable.ActiveCurve?.Name != _currentCurve.Name || _currentCurve.ScioCrop != _moistureCurveConfigurable.ActiveCurve?.ScioCrop)
            {
                await using var progressMessage = await ProgressMessage.ShowAsync(Properties.Resource.LoadingMoistureCurve)
                    .ConfigureAwait(false);

                await LoadMoistureCurve()
                    .ConfigureAwait(false);
                WeakReferenceMessenger.Default.Send(new GenericMessage<string>("RefreshMoistureCurves"));
            }

            //Relaunch Calibration Transition:
            var chamberCalibrator = (IChamberCalibrator)_moistureCurveConfigurable.Calibrator!;
            chamberCalibrator.StartRecalibration(_currentCurve);

            await CalibratorViewModel.Show(chamberCalibrator, _grainMeasurer, _ => chamberCalibrator.StartRecalibration(_currentCurve))
                .ConfigureAwait(false);
        }

        private async Task<bool> LoadMoistureCurve(bool loadUserEditedCurve = true)
        {
            var grainTypeInformationProvider = _moistureCurveConfigurable as IGrainTypeInformationProvider;
            // Before activation, a handler is attached that warns when activation meets a grain
            // model the device does not support.
            grainTypeInformationProvider!.ActivatingUnsupportedGrainModel += (_, args) =>
            {
                UserNotificationPost.SendWarning(
                    string.Format(Properties.Resource.Unsupported_Grain_Model_Activation_Warning_Message,
                        args.UnsupportedGrainTypeInformation.Name),
                    Properties.Resource.Unsupported_Grain_Model_Activation_Warning_Caption,
                    NotificationAction.NoOp(Properties.Resource.Ok));
            };
            await _moistureCurveConfigurable.ActivateCurve(_currentCurve);
            if (!loadUserEditedCurve)
            {
                // With false, the stored curve is read back by name and replaces the working one.
                // With the default of true, the working curve stays as it is.
                _currentCurve = _moistureCurveConfigurable.GetCurve(_currentCurve.Name);
            }

            // SetupDataset builds MoisturePoints only when they are null, so points already on
            // screen are kept and only re-validated.
            await SetupDataset()
                .ConfigureAwait(false);

            await CheckMoisturePointValidity()
                .ConfigureAwait(false);

            CalibrationTemp = _currentCurve.CalibrationTemperature;
            EmF = _currentCurve.EMFCoefficient;
            EmV = _currentCurve.EMVCoefficient;
            EmZ = _currentCurve.EMZCoefficient;
            TempCompCoef = _currentCurve.TemperatureCoefficient;
            await FullChamberWeightProperty.SetValueAsync(_currentCurve.FullChamberWeight).ConfigureAwait(false);
            await MinimumWeightThresholdOverride.SetValueAsync(_currentCurve.FullChamberWeight).ConfigureAwait(false);
            await FullBucketWeightProperty.SetValueAsync(_currentCurve.FullBucketWeight).ConfigureAwait(false);
            await EffectiveCupVolumeProperty.SetValueAsync(_currentCurve.EffectiveCupVolume).ConfigureAwait(false);
            await InsertCountProperty.SetValueAsync(_currentCurve.ChamberInsertsCount)
                .ConfigureAwait(false);
            await M2GrainModelProperty.SetValueAsync(_currentCurve.M2GrainModel).ConfigureAwait(false);
            await M2OffsetProperty.SetValueAsync(float.IsNaN(_currentCurve.M2Offset) ? 0 : _currentCurve.M2Offset).ConfigureAwait(false);

            // The change events are raised even though the values may be unchanged, so bindings
            // re-read the name and header after the reload.
            OnPropertyChanged("CurveName");
            OnPropertyChanged("HeaderText");

            return true;
        }

        /// <summary>
        /// x and y are only checked for null: when both are non-null, the chart is refilled point
        /// by point. Every point is checked without stopping at the first failure, so Error holds
        /// the message of the last failing check. A passing run leaves Error as it was.
        /// </summary>
        private async Task<bool> LoadMoisturePointArrayAndCheckValidity(double[]? x, double[]? y)
        {
            // The chart values are replaced on the dispatcher because the chart is bound to them.
            await _dispatcher.InvokeAsync(() => MoisturePointChartValues = new ChartValues<ObservablePoint>())
                .ConfigureAwait(false);
            _arePointsInvalid = false;

            // Set the updated points
            MoisturePointViewModel? lastPoint = null;
            MoisturePointViewModel? firstPoint = MoisturePoints.FirstOrDefault();
            // An empty list also fails here, because firstPoint is null. The loop below then has
            // nothing to check.
            if (firstPoint == null || Math.Abs(firstPoint.Moisture - 0) > double.Epsilon || Math.Abs(firstPoint.Voltage - 0) > double.Epsilon)
            {
                _arePointsInvalid = true;
                Error = Properties.Resource.MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_First_point_must_be_0_0;
            }

            foreach (MoisturePointViewModel point in MoisturePoints)
            {
                if (lastPoint != null)
                {
                    // Both coordinates must increase strictly. For example, (10,1.5) followed by
                    // (10,2.0) fails because 10 >= 10.
                    if (lastPoint.Moisture >= point.Moisture || lastPoint.Voltage >= point.Voltage)
                    {
                        Error = Properties.Resource.MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Curve_points_must_be_in_incrementing_order;
                        _arePointsInvalid = true;
                    }
                }
                // Moisture times 100 must fit in a short, so the limit is ±327.67. For example,
                // 327.68 gives 32768, which is above 32767 and fails.
                if (point.Moisture * 100 > short.MaxValue || point.Moisture * 100 < short.MinValue)
                {
                    Error = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Properties.Resource.MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Moisture_point_out_of_range___Max_value_is___0_,
                        (short.MaxValue / 100f).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
                    _arePointsInvalid = true;
                }
                // Voltage times 1000 must fit in a short, so the limit is ±32.767. The message
                // shows the floor of that limit, which is 32.
                if (point.Voltage * 1000 > short.MaxValue || point.Voltage * 1000 < short.MinValue)
                {
                    Error = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Properties.Resource.MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Voltage_point_out_of_range___Max_value_is___0_,
                        Math.Floor(short.MaxValue / 1000f).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
                    _arePointsInvalid = true;
                }
                if (x != null && y != null)
                {
                    // Add to the list of points in the graph
                    await _dispatcher.InvokeAsync(() => MoisturePointChartValues.Add(new ObservablePoint(point.Voltage, point.Moisture)))
                        .ConfigureAwait(false);
                }
                lastPoint = point;
            }

            return !_arePointsInvalid;
        }

        private void LoadUserEditedCurve()
        {
            // Coefficients are written into _currentCurve first, so the copy below receives them.
            // The copy takes temperature coefficient and cup values from the properties below.
            SaveCoefficientSettings();

            // The edited curve starts as a copy of _currentCurve with its points cleared. It is
            // then filled from the view models and the properties, and at the end it replaces
            // _currentCurve.
            MoistureCurve editedCurve = MoistureCurve.Copy(_currentCurve);
            editedCurve.MoisturePoints.Clear();

            foreach (MoisturePointViewModel point in MoisturePoints!)
            {
                editedCurve.MoisturePoints.Add(point.MoisturePoint);
            }

            editedCurve.Name = CurveName;
            editedCurve.CalibrationTemperature = Convert.ToDouble(CalibrationTemp, System.Globalization.CultureInfo.CurrentCulture);
            editedCurve.EffectiveCupVolume = (double)EffectiveCupVolumeProperty.Value;
            editedCurve.FullBucketWeight = (double)FullBucketWeightProperty.Value;
            editedCurve.TemperatureCoefficient = (double)TempCompCoefProperty.Value;
            editedCurve.ChamberInsertsCount = (int)InsertCountProperty.Value;
            editedCurve.M2GrainModel = (GrainModel)M2GrainModelProperty.Value;
            // The offset is held as a double in the property and narrowed to float for the curve.
            editedCurve.M2Offset = (float)(double)M2OffsetProperty.Value;
            // Only offsets whose property currently has a settings row, matched by Name, are
            // written. Constituents without a row keep the values they had in the copy.
            foreach (var (constituentName, offsetProperty) in ConstituentOffsetProperties.Where(p => Settings.Any(s => s.Setting.Name == p.Value.Name)))
            {
                editedCurve.ConstituentOffsets[constituentName] = (double)offsetProperty.Value;
            }

            var scioCrop = (string)ScioCropProperty.Value;
            // A blank crop or the literal "None" is stored as an empty string, so the curve is no
            // longer treated as Scio.
            editedCurve.ScioCrop = !string.IsNullOrWhiteSpace(scioCrop) && scioCrop != "None" ? scioCrop : string.Empty;

            // Devices that expose MinimumWeightThresholdOverride save the override value as
            // FullChamberWeight. Other devices save the chamber weight property.
            if (((ComponentContainer)_grainMeasurer).FindInfoByPropertyName("MinimumWeightThresholdOverride", ReservedPropertyGroupings.ChamberInfoGrouping) != null)
            {
                editedCurve.FullChamberWeight = (double)MinimumWeightThresholdOverride.Value;
            }
            else
            {
                editedCurve.FullChamberWeight = (double)FullChamberWeightProperty.Value;
            }

            _currentCurve = editedCurve;
        }

        /// <summary>
        /// Builds one log row with the curve name and every sample column, then adds the
        /// constituent values. TryAdd keeps the column's value when a constituent key equals a
        /// column name.
        /// </summary>
        private void LogSampleInfo(IDiagnosticLogger logger, MoistureCurveSample sample)
        {
            //CurveName, Sample, Weight, Moisture, MoistureRef, TestWeight, TestWeightRef, 
            //Temperature, EMMoisture, ChamberWeight, CompensatedChamberVolume, Voltage, Offset
            Dictionary<string, string> logEntry = new Dictionary<string, string>()
            {
                { nameof(CurveName), CurveName },
                { nameof(MoistureCurveSample.Sample), sample.Sample },
                { nameof(MoistureCurveSample.Weight), sample.Weight },
                { nameof(MoistureCurveSample.Moisture), sample.Moisture },
                { nameof(MoistureCurveSample.MoistureRef), sample.MoistureRef },
                { nameof(MoistureCurveSample.TestWeight), sample.TestWeight },
                { nameof(MoistureCurveSample.TestWeightRef), sample.TestWeightRef },
                { nameof(MoistureCurveSample.Temperature), sample.Temperature },
                { nameof(MoistureCurveSample.EMMoisture), sample.EMMoisture },
                { nameof(MoistureCurveSample.ChamberWeight), sample.ChamberWeight },
                { nameof(MoistureCurveSample.CompensatedChamberVolume), sample.CompensatedChamberVolume },
                { nameof(MoistureCurveSample.Voltage), sample.Voltage },
                { nameof(MoistureCurveSample.Offset), sample.Offset },
            };
            sample.ConstituentData.ForEach(c => logEntry.TryAdd(c.Key, c.Value));
            logger.LogData(logEntry);
        }

        private void MoisturePointsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or replace in the points re-validates them and redraws the chart in
            // the background. Failures go to SafeFireAndForget instead of the caller.
            SetupDataset().SafeFireAndForget();
        }

        [RelayCommand(CanExecute = nameof(CanSelectOk))] private Task Ok() => SelectOk();

        [RelayCommand]
        private void OnCellEdited(DataGridCellEditEndingEventArgs obj)
        {
            // Only committed edits count. A cancelled edit leaves _hasChanges unchanged.
            if (obj.EditAction == DataGridEditAction.Commit)
            {
                _hasChanges = true;

                //round value on column edit
                if (obj is not null)
                {
                    DataGridColumn? column = obj.Column;
                    const int columnIndex = 1;
                    // Values edited in the column at display index 1 are rounded to three decimals
                    // with the current culture. For example, "12.34567" becomes "12.346". Text
                    // that does not parse is left as typed.
                    if (column is not null && column.DisplayIndex == columnIndex && obj.EditingElement is TextBox box)
                    {
                        if (double.TryParse(box.Text, out double val))
                        {
                            box.Text = val.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs once: it marks the TextChanged event as handled and detaches itself.
        /// </summary>
        private void OnTextInput(object sender, TextChangedEventArgs textChangedEventArgs)
        {
            textChangedEventArgs.Handled = true;
            ((TextBox)sender).TextChanged -= OnTextInput;
        }

        /// <summary>
        /// Decides whether there are edits. Any setting invalid or dirty counts, and so does any of
        /// these: a different point count, EmF off by more than 0.001, CalibrationTemp off by more
        /// than 0.01, or a new name. With equal counts, each point is compared with tolerances of
        /// 0.001 for moisture and 0.00099 for voltage. If none of these differ, the curve is
        /// compared with the saved one.
        /// </summary>
        [RelayCommand]
        private async Task QuerySaveAndClose()
        {
            if (Settings is not null)
            {
                _hasEdits = Settings.Any(s => s.IsInvalid || s.IsDirty);

                if (_currentCurve is not null && MoisturePoints is not null)
                {
                    if (_currentCurve.MoisturePoints.Count != MoisturePoints.Count)
                    {
                        _hasEdits = true;
                    }
                    else if (Math.Abs(EmF - _currentCurve.EMFCoefficient) > 0.001)
                    {
                        _hasEdits = true;
                    }
                    else if (Math.Abs(CalibrationTemp - _currentCurve.CalibrationTemperature) > 0.01)
                    {
                        _hasEdits = true;
                    }
                    else if (_currentCurve.Name != CurveName)
                    {
                        _hasEdits = true;
                    }

                    if (!_hasEdits)
                    {
                        for (int i = 0; i < MoisturePoints.Count && !_hasEdits; i++)
                        {
                            if (Math.Abs(MoisturePoints[i].Moisture - _currentCurve.MoisturePoints[i].Moisture) > 0.001 ||
                                Math.Abs(MoisturePoints[i].Voltage - _currentCurve.MoisturePoints[i].Voltage) > 0.00099)
                            {
                                _hasEdits = true;
                            }
                        }
                    }
                }
            }

            if (_currentCurve is not null && !_hasEdits)
            {
                if (_moistureCurveConfigurable.HasCurve(_currentCurve.Name))
                {
                    var saved = _moistureCurveConfigurable.GetCurve(_currentCurve.Name);

                    if (!MoistureCurve.AreSame(saved, _currentCurve))
                    {
                        _hasEdits = true;
                    }
                }
                else
                {
                    // A curve the configurable does not yet hold always counts as edited.
                    _hasEdits = true;
                }
            }

            // With no edits, with OK unavailable, or with invalid points, the screen closes
            // without a prompt and nothing is saved.
            if (!_hasEdits || !CanSelectOk() || !await CheckMoisturePointValidity().ConfigureAwait(false))
            {
                await Close().ConfigureAwait(false);
                return;
            }

            // The flag is read when the prompt is built. When it is set, Save and Discard also go
            // on to recalibrate, while Cancel clears it and re-validates.
            bool recalibratePending = _recalibratePending;

            var notification = await BlockingUserNotification.ShowWarning(Properties.Resource.MoistureCurveEditViewModel_OnToolboxCancelled_Would_you_like_to_save_this_moisture_curve_,
                    Properties.Resource.MoistureCurveEditViewModel_OnToolboxCancelled_Save_Changes_,
                    NotificationAction.ForAction(recalibratePending ? RecalibrateAfterSelectOk : Ok, Properties.Resource.Save),
                    NotificationAction.ForAction(recalibratePending ? RecalibrateAfterDiscardChanges : DiscardChanges, Properties.Resource.Discard),
                    NotificationAction.ForAction(() =>
                    {
                        _recalibratePending = false;
                        return CancelWarning();
                    }, Properties.Resource.Cancel))
                .ConfigureAwait(false);

            await notification;
        }

        /// <summary>
        /// Hides the screen and passes TryHide a callback that sets _recalibratePending.
        /// OnDisappeared reads that flag and starts the recalibration.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteRecalibrate))]
        private async Task Recalibrate()
        {
            await Message.TryHide(_ => _recalibratePending = true).ConfigureAwait(false);
        }

        /// <summary>
        /// After discarding, _hasEdits is cleared before Recalibrate hides the screen.
        /// </summary>
        private async Task RecalibrateAfterDiscardChanges()
        {
            await DiscardChanges().ConfigureAwait(false);
            _hasEdits = false;
            await Recalibrate().ConfigureAwait(false);
        }

        /// <summary>
        /// After saving, _hasEdits is cleared before Recalibrate hides the screen.
        /// </summary>
        private async Task RecalibrateAfterSelectOk()
        {
            await SelectOk().ConfigureAwait(false);
            _hasEdits = false;
            await Recalibrate().ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches the crop models and adds crop names missing from the pick list. It then looks
        /// for the crop matching the current value, ignoring case. Failures are only logged,
        /// because this method runs fire-and-forget from OnAppeared.
        /// </summary>
        private async Task RefreshScioModels(StringPickList pickList)
        {
            try
            {
                var response = await _scioClient.GetModels(true).ConfigureAwait(false);

                foreach (var c in response.Crops.Select(c => c.CropName))
                {
                    if (!pickList.PickListValues.Contains(c))
                    {
                        pickList.PickListValues.Add(c);
                    }
                }

                var match = response.Crops.FirstOrDefault(c => c.CropName.Equals((string)ScioCropProperty.Value, StringComparison.InvariantCultureIgnoreCase));

                if (match != null)
                {
                    void RefreshConstituents(IExtendedList<string> l)
                    {
                        // refresh constituent list
                        l.Clear();
                        // Constituent names skip any model whose name contains "moisture" in any
                        // case, and their first letter is upper-cased. For example, "protein"
                        // becomes "Protein". The bound list is marshalled to the UI by the
                        // pipeline built in the constructor.
                        l.AddRange(match.Models.Where(m => !m.ToLowerInvariant().Contains("moisture")).Select(m => char.ToUpperInvariant(m[0]) + m[1..]));
                    }

                    _constituentsSource.Edit(RefreshConstituents);

                    // Saved offsets are loaded into their cached properties before the rows are
                    // created, so each row starts with the stored value.
                    if (_currentCurve?.ConstituentOffsets != null)
                    {
                        foreach (var offset in _currentCurve.ConstituentOffsets)
                        {
                            var constituentName = offset.Key.ToLowerInvariant();
                            var offsetProperty = GetOrCreateConstituentOffsetProperty(constituentName);
                            await offsetProperty.SetValueAsync(offset.Value).ConfigureAwait(false);
                        }
                    }

                    // One settings row is added for each model name of the matched crop, sorted by
                    // name. Each row gets WhenSettingValueChanges through the OnItemAdded hook.
                    var constituentSettings = match.Models.OrderBy(m => m)
                        .Select(GetOrCreateConstituentOffsetProperty)
                        .Select(p => DeviceSettingViewModel.GetViewModel(p, loggerFactory: _loggerFactory));

                    _settingsSource.AddRange(constituentSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to refresh SCiO models.");
            }
        }

        /// <summary>
        /// Writes the four coefficients from their properties straight into _currentCurve.
        /// LoadUserEditedCurve runs this first, so the copy it makes carries them.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveCoefficientSettings))]
        private void SaveCoefficientSettings()
        {
            _currentCurve.EMFCoefficient = Convert.ToDouble(EmF, System.Globalization.CultureInfo.CurrentCulture);
            _currentCurve.EMVCoefficient = Convert.ToDouble(EmV, System.Globalization.CultureInfo.CurrentCulture);
            _currentCurve.EMZCoefficient = Convert.ToDouble(EmZ, System.Globalization.CultureInfo.CurrentCulture);
            _currentCurve.TemperatureCoefficient = Convert.ToDouble(TempCompCoef, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Applies the copy dialog's choice to IsM2, resets the checkbox and recomputes IsEm.
        /// Hiding the dialog re-checks the commands it had disabled.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveCopyOptions))]
        private void SaveCopyOptions()
        {
            IsM2 = ConvertToM2;
            ShowCopyDialogue = false;
            ConvertToM2 = false;
            IsEm = !_isScio && !IsM2;
        }

        /// <summary>
        /// Under a progress message, this validates the points and redraws the chart, then rebuilds
        /// _currentCurve from the screen. An existing curve is then updated, and a new one is
        /// stored and activated. A display refresh is broadcast and the screen closes.
        /// </summary>
        private async Task SelectOk()
        {
            ProgressMessage? progressMessage = null;

            async Task WorkToDispose()
            {
                try
                {
                    progressMessage = await ProgressMessage.ShowAsync(Properties.Resource.MoistureCurveEditViewModel_SelectOk_Validating_moisture_curve).ConfigureAwait(false);

                    // Only the fact that these arrays are non-null matters, because that makes
                    // validation refill the chart. Their contents are never written.
                    double[] x = new double[MoisturePoints!.Count];
                    double[] y = new double[MoisturePoints.Count];

                    var areValid = await LoadMoisturePointArrayAndCheckValidity(x, y).ConfigureAwait(false);
                    if (!areValid)
                    {
                        return;
                    }

                    LoadUserEditedCurve();

                    void SetupShowingWarningAgain()
                    {
                        UserNotificationPost.SendWarning(Properties.Resource.MoistureCurveEditViewModel_SelectOk_There_is_no_calibration_mapping_from_moisture_blade_voltage_to_moisture_content_for_the_given_entries__The_native_voltage_returned_by_most_moisture_blades_will_be_used,
                            Properties.Resource.MoistureCurveEditViewModel_SelectOk_Missing_Voltage_Classification);
                    }

                    // An existing curve is updated in place.
                    if (_moistureCurveConfigurable.HasCurve(_currentCurve.Name))
                    {
                        await _moistureCurveConfigurable.UpdateCurve(_currentCurve)
                            .ConfigureAwait(false);

                        // Every update of an existing curve posts the
                        // missing-voltage-classification warning.
                        SetupShowingWarningAgain();
                    }
                    else
                    {
                        //Add Moisture Curve to list of passed valid curves
                        var grainTypeInformationProvider = _moistureCurveConfigurable as IGrainTypeInformationProvider;
                        // The same unsupported grain model warning as in LoadMoistureCurve is
                        // attached before the new curve is activated.
                        grainTypeInformationProvider!.ActivatingUnsupportedGrainModel += (_, args) =>
                        {
                            UserNotificationPost.SendWarning(
                                string.Format(Properties.Resource.Unsupported_Grain_Model_Activation_Warning_Message,
                                    args.UnsupportedGrainTypeInformation.Name),
                                Properties.Resource.Unsupported_Grain_Model_Activation_Warning_Caption,
                                NotificationAction.NoOp(Properties.Resource.Ok));
                        };
                        // A new curve is stored and then activated on its own.
                        await _moistureCurveConfigurable.UpdateCurve(_currentCurve)
                            .ConfigureAwait(false);

                        await _moistureCurveConfigurable.ActivateCurve(_currentCurve)
                            .ConfigureAwait(false);
                    }

                    WeakReferenceMessenger.Default.Send(new DisplayRefresh());
                }
                catch (Exception e)
                {
                    // The exception is rethrown wrapped, with the original as its inner exception.
                    // The finally block still disposes the progress message first.
                    throw new(e.Message, innerException: e);
                }
                finally
                {
                    if (progressMessage is not null)
                    {
                        await progressMessage.DisposeAsync()
                            .ConfigureAwait(false);
                    }
                }
            }

            await WorkToDispose().ConfigureAwait(false);
            await Close().ConfigureAwait(false);
        }

        /// <summary>
        /// The point collection is built from the curve only when none exists. The assignment also
        /// hooks its CollectionChanged. The points are then validated and the chart is refilled.
        /// </summary>
        private Task SetupDataset()
        {
            if (MoisturePoints == null)
            {
                MoisturePoints = GetMoisturePointViewModelCollection(_currentCurve.MoisturePoints);
            }

            double[] x = new double[MoisturePoints.Count];
            double[] y = new double[MoisturePoints.Count];

            return LoadMoisturePointArrayAndCheckValidity(x, y);
        }

        /// <summary>
        /// When the moisture sensor is optional, the test-weight and chamber columns are masked
        /// out. For example, EMColumns then keeps Sample, EMMoisture, MoistureRef, Voltage, Weight
        /// and Temperature.
        /// </summary>
        private void SetVisibleMoistureCurveColumns(MoistureCurveSampleColumns newColumns)
        {
            if (_isMoistureSensorOptional)
            {
                VisibleMoistureCurveSampleColumns = newColumns & ~ColumnsToHideForOptionalMoistureSensor;
            }
            else
            {
                VisibleMoistureCurveSampleColumns = newColumns;
            }
        }

        [RelayCommand(CanExecute = nameof(CanCycle))]
        private async Task Tare()
        {
            // Devices that cannot tare are ignored.
            if (_grainMeasurer is not ITarableDevice tarable)
            {
                return;
            }

            await using var message = await ProgressMessage.ShowAsync(Properties.Resource.MoistureCurveEditViewModel_Tare_Taring)
                .ConfigureAwait(false);

            RunningTare = true;
            try
            {
                // Task.Run keeps the synchronous Tare off the calling thread. RunningTare disables
                // the gated commands until Tare returns or throws.
                await Task.Run(tarable.Tare).ConfigureAwait(false);
            }
            finally
            {
                RunningTare = false;
            }
        }

        [RelayCommand]
        private void ToggleGraph()
        {
            // Showing the graph re-raises the change event for the chart values, so the chart
            // re-binds to the current set.
            ShowGraph = !ShowGraph;

            if (ShowGraph)
            {
                OnPropertyChanged(nameof(MoisturePointChartValues));
            }
        }

        /// <summary>
        /// A cycle requested by the device runs only when CanCycle allows it, and it runs on the
        /// thread pool without being awaited.
        /// </summary>
        private void WhenCycleRequested(object sender, EventArgs e)
        {
            if (CanCycle())
            {
                Task.Run(Cycle)
                    .SafeFireAndForget();
            }
        }

        private void WhenSettingValueChanges(object sender, ValueChangedEventArgs<object> e)
        {
            InvalidateCommands();
        }

        /// <summary>
        /// Turning off CanShowGraph also hides the graph, which in turn shows the settings.
        /// </summary>
        partial void OnCanShowGraphChanged(bool value)
        {
            if (!value)
            {
                ShowGraph = false;
            }
        }

        /// <summary>
        /// The header always shows the name being edited, and the copy-save check depends on that
        /// name.
        /// </summary>
        partial void OnCurveNameChanged(string value)
        {
            HeaderText = value;
            InvalidateCommands();
        }

        partial void OnErrorChanged(string value)
        {
            InvalidateCommands();
        }

        partial void OnIsCyclingChanged(bool value)
        {
            InvalidateCommands();
        }

        /// <summary>
        /// The handler moves from the old collection to the new one, so only the current list
        /// drives re-validation.
        /// </summary>
        partial void OnMoisturePointsChanging(ObservableCollection<MoisturePointViewModel> oldValue, ObservableCollection<MoisturePointViewModel> newValue)
        {
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= MoisturePointsCollectionChanged;
            }
        }

        partial void OnMoisturePointsChanged(ObservableCollection<MoisturePointViewModel> value)
        {
            if (value != null)
            {
                value.CollectionChanged += MoisturePointsCollectionChanged;
            }
        }

        partial void OnRunningTareChanged(bool value)
        {
            InvalidateCommands();
        }

        partial void OnShowCopyDialogueChanged(bool value)
        {
            InvalidateCommands();
        }

        /// <summary>
        /// The toolkit calls both OnShowCopyDialogueChanged hooks on each change, so
        /// InvalidateCommands runs twice.
        /// </summary>
        partial void OnShowCopyDialogueChanged(bool oldValue, bool newValue)
        {
            InvalidateCommands();
        }

        /// <summary>
        /// ShowGraph and ShowSettings keep each other opposite. The loop ends because the generated
        /// setters call these hooks only when the value actually changes.
        /// </summary>
        partial void OnShowGraphChanged(bool value)
        {
            ShowSettings = !value;
        }

        partial void OnShowSettingsChanged(bool value)
        {
            ShowGraph = !value;
        }

        /// <summary>
        /// Fails when the name equals any entry in _curveNames, ignoring case under the current
        /// culture. For example, "Wheat" clashes with an existing "wheat". The list is filled only
        /// for copies, so names are not checked for clashes in any other case.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
        private sealed class UniqueCurveAttribute : ValidationAttribute
        {
            protected override System.ComponentModel.DataAnnotations.ValidationResult IsValid(object value, ValidationContext validationContext)
            {
                if (validationContext.ObjectInstance is MoistureCurveEditViewModel moistureCurveEditViewModel)
                {
                    var curveName = value as string;
                    if (moistureCurveEditViewModel._curveNames.Any(n => string.Equals(n, curveName, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        var errorMessage = FormatErrorMessage(validationContext.DisplayName);
                        return new System.ComponentModel.DataAnnotations.ValidationResult(errorMessage);
                    }
                }

                return System.ComponentModel.DataAnnotations.ValidationResult.Success;
            }
        }
    }
}
