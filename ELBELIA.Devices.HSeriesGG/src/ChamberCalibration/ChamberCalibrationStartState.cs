/*
 * Opens a chamber calibration by collecting a calibration name, a chamber insert count, a moisture
 * model type and, depending on that type, a grain model or a SCiO crop, then choosing the next
 * calibration state. When built with the Prompt type, it shows a mode selector listing the
 * calibration types the base curve and the gage allow, and Transition returns the start state for
 * the chosen type. For any other type, Transition writes the entered values into the shared
 * calibrator and returns the running state for that type. Load creates the SCiO crop setting when
 * SCiO is active and aligns the visible settings with the model type, and PreviewSettingChanged
 * keeps them aligned after later edits. SCiO crop names are fetched in the background and added to
 * the crop pick list on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta;
using ELBELIA.Alta.Calibration;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.HSeriesGG.Views;
using ELBELIA.Devices.Scio;
using ELBELIA.Devices.Scio.Api;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GrainModel = ELBELIA.Devices.GrainModel;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration;

public partial class ChamberCalibrationStartState : ChamberCalibrationState
{
    /// <summary>
    /// Curve the calibration starts from; it may be null, since the constructor argument is
    /// nullable. Its ScioCrop and M2GrainModel decide which calibration types the selector offers.
    /// </summary>
    private readonly MoistureCurve _baseCalibration;
    private readonly PluginConfiguration _configuration;
    private readonly IScioApiClient? _scioClient;
    private readonly IAsyncDispatcher _dispatcher;
    /// <summary>
    /// Kept as a field so InvalidateMoistureModelType can change its maximum to 1 for SCiO or 3
    /// otherwise. Each CreateSettings call replaces it along with the inserts setting.
    /// </summary>
    private NumericPropertyValueValidator _chamberInsertsPropertyValidator = null!;
    /// <summary>
    /// Set to false in the constructor. Transition's MoistureCurve and TestWeight branches read it
    /// when deciding whether to rename the curve or warn about existing data.
    /// </summary>
    private bool _isExisting;
    /// <summary>
    /// Grain model handed to every next state and copied into Calibrator.M2GrainModel before
    /// moisture transitions.
    /// </summary>
    private GrainModel _m2GrainModel;
    /// <summary>
    /// Starts as EM2 and is updated only by InvalidateMoistureModelType. It decides whether
    /// Transition checks the SCiO crop and is the value copied into Calibrator.MoistureModel.
    /// </summary>
    private MoistureModelType _modelType;
    /// <summary>
    /// Background crop fetch started by BeginRefreshScioModels; nothing in this class awaits it.
    /// </summary>
    private Task? _refreshScioModelsTask;
    /// <summary>
    /// Stays null until the background fetch succeeds. While it is null, Transition treats every
    /// entered crop as not found.
    /// </summary>
    private GetModelsResponse? _scioModels;
    private IView? _view;
    /// <summary>
    /// Created in CreateAndBindCustomView; its ApplyCommand runs at the start of every Transition.
    /// </summary>
    private ChamberCalibrationCycleViewModel? _viewModel;

    /// <summary>
    /// Prompt means the user picks the mode from the selector. The generated change hook
    /// re-evaluates CanTransition.
    /// </summary>
    [ObservableProperty]
    private ChamberCalibrationType _calibrationType;

    /// <summary>
    /// Mode chosen in the selector. NotNull lets Transition dereference it in the Prompt branch,
    /// where CanTransition has already required a selection.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private ChamberCalibrationTypeDescriptor? _selectedItem;

    /// <summary>
    /// Receives the gage, the shared calibrator and services, plus the starting type, an optional
    /// base curve, an M2 grain model and an optional SCiO client.
    /// </summary>
    public ChamberCalibrationStartState(
        IH2GrainGage grainGage,
        H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider,
        ILoggerFactory loggerFactory,
        PluginConfiguration configuration,
        ChamberCalibrationType calibrationType,
        MoistureCurve? baseCalibration,
        GrainModel m2GrainModel,
        IScioApiClient? scioClient,
        IAsyncDispatcher dispatcher)
        : base(grainGage, calibrator, serviceProvider, loggerFactory)
    {
        _baseCalibration = baseCalibration;
        CalibrationType = calibrationType;
        _configuration = configuration;
        _m2GrainModel = m2GrainModel;
        _modelType = MoistureModelType.EM2;
        _scioClient = scioClient;
        _dispatcher = dispatcher;
        _isExisting = false;

        // Must run before the insert count is set and before settings are added below, because the
        // setting objects are created here.
        CreateSettings();

        CanExitCalibration = false;

        TransitionMessage = Devices.Properties.Resource.Taring;

        DataProperties.Add(grainGage.Commands.SystemSettings.InsertCount);
        // A null base curve, or a base curve with no insert count, gives 0.
        ChamberInsertsCountProperty.SetValue(baseCalibration?.ChamberInsertsCount ?? 0);

        CalibrationTypes = new List<ChamberCalibrationTypeDescriptor>();

        // The moisture adjust and moisture curve modes are offered only when the base curve has no
        // SCiO crop; a null base curve also counts as having none.
        if (string.IsNullOrWhiteSpace(_baseCalibration?.ScioCrop))
        {
            CalibrationTypes.Add(new ChamberCalibrationTypeDescriptor(
                ChamberCalibrationType.MoistureAdjust,
                Alta.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Moisture_Adjust,
                Alta.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Using_minimum_of_1_sample__adjust_an_existing_moisture_curve_));
            CalibrationTypes.Add(new ChamberCalibrationTypeDescriptor(
                ChamberCalibrationType.MoistureCurve,
                Alta.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Moisture_Curve,
                Alta.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Generate_a_new_moisture_curve_));
        }

        // The switch has only a default branch, so the test weight mode is always offered.
        switch (GrainGage.GrainGageType)
        {
            default:
                CalibrationTypes.Add(new ChamberCalibrationTypeDescriptor(
                    ChamberCalibrationType.TestWeight,
                    Alta.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Test_Weight,
                    Alta.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Generate_or_update_test_weight_chamber_calibrations_));

                // A base curve with a SCiO crop offers the SCiO offset mode instead of M2 adjust.
                // With a null base curve, the null-conditional gives null, which is not
                // GrainModel.None, so M2 adjust is offered.
                if (!string.IsNullOrWhiteSpace(_baseCalibration?.ScioCrop))
                {
                    CalibrationTypes.Add(new ChamberCalibrationTypeDescriptor(
                        ChamberCalibrationType.ScioAdjust,
                        Alta.Properties.Resource.SCiO_Offset_Calibration,
                        Alta.Properties.Resource.Calibrate_the_per_constituent_offsets_for_SCiO_NIR_data_));
                }
                else if (_baseCalibration?.M2GrainModel is not GrainModel.None)
                {
                    CalibrationTypes.Add(new ChamberCalibrationTypeDescriptor(
                        ChamberCalibrationType.M2Adjust,
                        Devices.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_H2_Moisture_2_0_Model_Adjust,
                        Devices.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Adjust_the_calibrated_model_coefficient_for_a_H2_Moisture_2_0_model_curve_));
                }

                break;
        }

        // With a fixed type, the name and insert count are always shown. The model type setting is
        // shown only when SCiO is inactive, but its value is EM2 in every case.
        if (calibrationType != ChamberCalibrationType.Prompt)
        {
            Message = Devices.Properties.Resource.EnterCalibrationName;
            SettingProperties.Add(CalibrationNameProperty);
            switch (grainGage.GrainGageType)
            {
                default:
                    SettingProperties.Add(ChamberInsertsCountProperty);
                    break;
            }

            switch (grainGage.GrainGageType)
            {
                default:
                    // When SCiO is active the model type stays hidden; Load later sets its value
                    // to SCiO.
                    if (!IsScioActive)
                    {
                        MoistureModelTypeProperty.SetValue(_modelType);
                        SettingProperties.Add(MoistureModelTypeProperty);
                    }
                    else
                    {
                        MoistureModelTypeProperty.SetValue(_modelType);
                    }
                    break;
            }
        }
        else
        {
            // In Prompt mode no settings are listed and only the mode selector is shown, yet the
            // model type still gets a value for Load to read.
            Message = Alta.Properties.Resource.ChamberCalibrationStartState_ChamberCalibrationStartState_Please_select_a_calibration_type;
            MoistureModelTypeProperty.SetValue(_modelType);
        }

        CreateAndBindCustomView();
        // View toggling is disabled while the mode selector is shown.
        CanToggleView = CalibrationType != ChamberCalibrationType.Prompt;
    }

    public IDeviceSetting CalibrationNameProperty { get; private set; } = null!;

    public List<ChamberCalibrationTypeDescriptor> CalibrationTypes { get; }

    public IDeviceSetting ChamberInsertsCountProperty { get; private set; } = null!;
    public IDeviceSetting GrainModelProperty { get; private set; } = null!;

    /// <summary>
    /// True only for an H3 gage with SCiO communication enabled, a SCiO module present, a SCiO
    /// moisture sensor and an injected client. It is recomputed on every read.
    /// </summary>
    public bool IsScioActive => GrainGage is IH3GrainGage g3 &&
                                !g3.IsScioCommunicationDisabled &&
                                g3.ScioModule is not null &&
                                g3.Commands.SystemInfo.MoistureSensorType is MoistureSensorType.SCiO &&
                                _scioClient is not null;

    public IDeviceSetting MoistureModelTypeProperty { get; private set; } = null!;
    public IDeviceSetting ScioCropProperty { get; private set; } = null!;

    /// <summary>
    /// Prompt mode needs a selection before it can move on; fixed types can always transition.
    /// </summary>
    private void UpdateCanTransition()
    {
        CanTransition = CalibrationType != ChamberCalibrationType.Prompt ||
                        SelectedItem is not null;
    }

    /// <summary>
    /// The constructor sets this to false; exiting becomes possible once a mode is selected.
    /// </summary>
    private void UpdateCanExitCalibration()
    {
        CanExitCalibration = SelectedItem is not null;
    }

    partial void OnCalibrationTypeChanged(ChamberCalibrationType value)
    {
        UpdateCanTransition();
    }

    partial void OnSelectedItemChanged(ChamberCalibrationTypeDescriptor? value)
    {
        UpdateCanTransition();
        UpdateCanExitCalibration();
    }

    /// <summary>
    /// Always builds the cycle view and its view model and keeps both. The mode selector is bound
    /// to this state but becomes CustomView only in Prompt mode.
    /// </summary>
    private void CreateAndBindCustomView()
    {
        var viewFactory = ServiceProvider.GetRequiredService<IViewFactory>();
        var viewModelLocator = ServiceProvider.GetRequiredService<IViewModelLocator>();
        var view = viewFactory.CreateView<ChamberCalibrationCycleView>();
        var viewModel = viewModelLocator.GetViewModel<ChamberCalibrationCycleViewModel>(MirusViewContext.Setup, true);
        viewModel.CalibrationType = CalibrationType;

        var customView = viewFactory.CreateView<ChamberCalibrationModeSelector>();
        customView.BindViewModel(this);
        view.BindViewModel(viewModel);

        _viewModel = viewModel;
        _view = view;

        if (CalibrationType == ChamberCalibrationType.Prompt)
        {
            CustomView = customView;
        }
    }

    public void Load()
    {
        if (IsScioActive)
        {
            // Starts with an empty pick list that the background fetch fills. The validator
            // rejects a blank or whitespace crop.
            var pickList = new StringPickList([]);
            ScioCropProperty = new DeviceProperty(nameof(ScioCropProperty),
                Devices.Properties.Resource.SCiO_Crop, null,
                new StringPropertyValueValidator(s => !string.IsNullOrWhiteSpace(s), null!), pickList, null);
            BeginRefreshScioModels(pickList);

            // Setting SCiO before InvalidateMoistureModelType runs makes that call add the crop
            // setting outside Prompt mode and cap inserts at 1.
            MoistureModelTypeProperty.SetValue(MoistureModelType.SCiO);
        }

        // The cast relies on the constructor having given the model type setting a value in every
        // branch.
        InvalidateMoistureModelType((MoistureModelType)MoistureModelTypeProperty.Value!);
    }

    /// <summary>
    /// Reacts to a model type change before the base class applies it, so dependent settings are
    /// added or removed first.
    /// </summary>
    public override void PreviewSettingChanged(IDeviceSetting setting, object value)
    {
        if (setting.Name == MoistureModelTypeProperty.Name)
        {
            InvalidateMoistureModelType((MoistureModelType)value);
        }

        base.PreviewSettingChanged(setting, value);
    }

    /// <summary>
    /// Every call first applies the cycle view model. A declined dialog or a failed crop check
    /// returns this same state, so the user stays on this screen.
    /// </summary>
    public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
    {
        // The wildcard matches any file in the top level of ConfigurationRoot whose name contains
        // the trimmed name. For example, "Corn" also matches "Corn2.xml". Answering No stays in
        // this state.
        if (CalibrationType != ChamberCalibrationType.Prompt &&
            SettingProperties.Contains(CalibrationNameProperty) &&
            System.IO.Directory.GetFiles(_configuration.ConfigurationRoot, $"*{((string)CalibrationNameProperty.Value!).Trim()}*").Length > 0)
        {
            var result = await Dialogs.ShowWarningDialogAsync(
                Resource.ConfirmOverwriteConfiguration,
                Alta.Properties.Resource.ConfirmSaveChanges_Title,
                DialogButton.YesNo);

            if (result == DialogResult.No)
            {
                return new CalibrationStateTransition(this);
            }
        }

        // Runs in Prompt mode too, before any branch below.
        await _viewModel!.ApplyCommand.ExecuteAsync(null);
        // The entered crop must appear in the fetched models. A crop that exists but is missing
        // from the pick list is added, and this state is returned, so a second Transition is
        // needed to proceed.
        if (_modelType is MoistureModelType.SCiO && CalibrationType != ChamberCalibrationType.Prompt)
        {
            var pickList = (StringPickList)ScioCropProperty.Formatter!;
            var selectedScioCrop=(string)ScioCropProperty.Value!;
            // If the fetch is still pending or has failed, _scioModels is null, crop becomes null
            // and the warning is shown.
            var crop = _scioModels?.Crops.Select(c=>c.CropName).FirstOrDefault(c=> c == selectedScioCrop);
            if (crop is null)
            {
                await Dialogs.ShowWarningDialogAsync(
                    string.Format(Alta.Properties.Resource.SCiO_Crop_Does_Not_Exist_0_, selectedScioCrop),
                    Alta.Properties.Resource.ConfirmSaveChanges_Title,
                    DialogButton.OK);
                return new CalibrationStateTransition(this);
            }
            else if (!pickList.PickListValues.Contains(crop))
            {
                pickList.PickListValues.Add(crop);
                return new CalibrationStateTransition(this);
            }
        }

        switch (CalibrationType)
        {
            // Builds the start state for the selected mode. CreateSettings first replaces this
            // state's setting objects. Each start state receives this state's CalibrationType,
            // which is Prompt in this branch.
            case ChamberCalibrationType.Prompt:
                switch (SelectedItem.CalibrationType)
                {
                    case ChamberCalibrationType.MoistureAdjust:
                        CreateSettings();
                        return new CalibrationStateTransition(new ChamberMoistureAdjustStartState(GrainGage,
                            Calibrator, ServiceProvider, LoggerFactory, _configuration, CalibrationType, _baseCalibration,
                            _m2GrainModel, _dispatcher));
                    case ChamberCalibrationType.MoistureCurve:
                        CreateSettings();
                        return new CalibrationStateTransition(new ChamberMoistureCurveStartState(GrainGage,  Calibrator,    ServiceProvider,    LoggerFactory, _configuration, CalibrationType, _baseCalibration, _m2GrainModel,    _dispatcher));
                    case ChamberCalibrationType.TestWeight:
                        CreateSettings();
                        return new CalibrationStateTransition(new ChamberTestWeightStartState(GrainGage,  Calibrator,    ServiceProvider,    LoggerFactory, _configuration, CalibrationType, _baseCalibration, _m2GrainModel));
                    case ChamberCalibrationType.M2Adjust:
                        CreateSettings();
                        return new CalibrationStateTransition(new ChamberGrainModel2AdjustStartState(GrainGage,  Calibrator,    ServiceProvider,    LoggerFactory, _configuration, CalibrationType, _baseCalibration, _m2GrainModel,    _dispatcher));
                    // Only the SCiO start state has Load called on it before it is returned.
                    case ChamberCalibrationType.ScioAdjust:
                    {
                        var nextState = new ChamberScioAdjustStartState(GrainGage, Calibrator, ServiceProvider,
                            LoggerFactory, _configuration, CalibrationType, _baseCalibration);
                        nextState.Load();
                        return new CalibrationStateTransition(nextState);
                    }
                    default:
                        // Any other selected type, including Prompt, is rejected.
                        throw new InvalidOperationException();
                }
            case ChamberCalibrationType.MoistureAdjust:
            {
                // Throws when a base curve exists, no M2 grain model is set and the gage reports
                // exactly two constituent data sources. A gage that is not an
                // IConstituentDataProvider yields null, which never equals 2.
                if (_baseCalibration is not null && _m2GrainModel is GrainModel.None && (GrainGage as IConstituentDataProvider)?.ConstituentDataSourceProperties.Count == 2)
                {
                    throw new InvalidOperationException();
                }

                // The old name is captured before it is overwritten so the adjust state receives
                // both names.
                var previousCurveName = Calibrator.MoistureCurveName;
                Calibrator.MoistureCurveName = ((string)CalibrationNameProperty.Value!).Trim();
                Calibrator.M2GrainModel = _m2GrainModel;
                Calibrator.ChamberInsertsCount = (int?)ChamberInsertsCountProperty.Value;
                Calibrator.MoistureModel = _modelType;
                return new CalibrationStateTransition(new ChamberMoistureAdjustState(GrainGage, Calibrator,
                    ServiceProvider, LoggerFactory, _configuration, _baseCalibration, _m2GrainModel, _modelType,
                    previousCurveName));
            }
            case ChamberCalibrationType.MoistureCurve:
            {
                if (_baseCalibration is not null && _m2GrainModel is GrainModel.None && (GrainGage as IConstituentDataProvider)?.ConstituentDataSourceProperties.Count == 2 )
                {
                    throw new InvalidOperationException();
                }

                // The trimmed entered name is written only when no curve name is set yet, or when
                // the current name differs from it while _isExisting is false. Otherwise the
                // calibrator keeps its existing name.
                if (string.IsNullOrWhiteSpace(Calibrator.MoistureCurveName) ||
                    !_isExisting && Calibrator.MoistureCurveName != ((string)CalibrationNameProperty.Value!).Trim())
                {
                    Calibrator.MoistureCurveName = ((string)CalibrationNameProperty.Value!).Trim();
                }

                // These calibrator fields are written after the name rule above, whichever way
                // that rule went.
                Calibrator.M2GrainModel = _m2GrainModel;
                Calibrator.ChamberInsertsCount = (int?)ChamberInsertsCountProperty.Value;
                Calibrator.MoistureModel = _modelType;
                return new CalibrationStateTransition(new ChamberMoistureCurveState(GrainGage, Calibrator,
                    ServiceProvider, LoggerFactory, _baseCalibration, _m2GrainModel, _modelType,
                    _configuration));
            }
            case ChamberCalibrationType.TestWeight:
            {
                // Warns only when the calibrator already has a non-empty test weight name that
                // equals the trimmed entered name and _isExisting is false. Short-circuiting means
                // the dialog appears only when all of these hold, and No keeps this state.
                if (Calibrator.TestWeightCurveName is not (null or
                                                            { Length: 0 }) &&
                    !_isExisting &&
                    Calibrator.TestWeightCurveName == ((string)CalibrationNameProperty.Value!).Trim() &&
                    await Dialogs.ShowWarningDialogAsync(
                        Resource.CalibrationDataAlreadyExists,
                        Alta.Properties.Resource.ConfirmSaveChanges_Title,
                        DialogButton.YesNo) is DialogResult.No)
                {
                    return new CalibrationStateTransition(this);
                }

                Calibrator.TestWeightCurveName = ((string)CalibrationNameProperty.Value!).Trim();
                Calibrator.ChamberInsertsCount = (int?)ChamberInsertsCountProperty.Value;
                Calibrator.MoistureModel = _modelType;
                // The test weight calibration carries no SCiO crop.
                Calibrator.ScioCrop = null;
                // Passes the selected mode's type when there is a selection, otherwise this
                // state's type.
                var nextState = new ChamberTestWeightState(GrainGage, Calibrator, ServiceProvider, LoggerFactory, _baseCalibration, _m2GrainModel, _modelType, SelectedItem?.CalibrationType ?? CalibrationType, _configuration);
                // The calibration is loaded before the state is returned, so the next screen
                // starts with the data already present.
                await nextState.LoadCalibration();
                return new CalibrationStateTransition(nextState);
            }
            case ChamberCalibrationType.M2Adjust:
            {
                // Same guard as the moisture branches: base curve present, no M2 grain model,
                // exactly two constituent sources.
                if (_baseCalibration is not null && _m2GrainModel is GrainModel.None && (GrainGage as IConstituentDataProvider)?.ConstituentDataSourceProperties.Count == 2)
                {
                    throw new InvalidOperationException();
                }

                var previousCurveName = Calibrator.MoistureCurveName;
                Calibrator.MoistureCurveName = ((string)CalibrationNameProperty.Value!).Trim();
                Calibrator.M2GrainModel = _m2GrainModel;
                Calibrator.ChamberInsertsCount = (int?)ChamberInsertsCountProperty.Value;
                Calibrator.MoistureModel = _modelType;
                // The M2 adjust curve is stored without a SCiO crop.
                Calibrator.ScioCrop = null;
                var nextState = new ChamberGrainModelAdjustState(GrainGage, Calibrator, ServiceProvider,
                    LoggerFactory, _configuration, _baseCalibration, _m2GrainModel, _modelType, previousCurveName);
                return new CalibrationStateTransition(nextState);
            }
            case ChamberCalibrationType.ScioAdjust:
            {
                // SCiO offset calibration needs a base curve to adjust.
                if (_baseCalibration is null)
                {
                    throw new InvalidOperationException();
                }

                var previousCurveName = Calibrator.MoistureCurveName;
                Calibrator.MoistureCurveName = ((string)CalibrationNameProperty.Value!).Trim();
                Calibrator.ChamberInsertsCount = (int?)ChamberInsertsCountProperty.Value;
                Calibrator.MoistureModel = _modelType;
                // Reads the crop setting, which Load creates only when SCiO is active.
                Calibrator.ScioCrop = (string)ScioCropProperty.Value!;
                var nextState = new ChamberScioAdjustState(GrainGage, Calibrator, ServiceProvider,
                    LoggerFactory, _configuration, _baseCalibration, _modelType, previousCurveName);
                return new CalibrationStateTransition(nextState);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Returns immediately and does nothing without a client. The fetch runs on the thread pool; a
    /// failure is logged and the pick list keeps its current entries.
    /// </summary>
    private void BeginRefreshScioModels(
        StringPickList pickList)
    {
        if (_scioClient is null)
        {
            return;
        }

        _refreshScioModelsTask = Task.Run(async () =>
        {
            try
            {
                _scioModels = await _scioClient.GetModels(true);
                // The pick list is changed only on the dispatcher, and names already present are
                // skipped, so repeated fetches add no duplicates.
                _dispatcher.Invoke(() =>
                {
                    foreach (var crop in _scioModels.Crops.Select(c => c.CropName))
                    {
                        if (!pickList.PickListValues.Contains(crop))
                        {
                            pickList.PickListValues.Add(crop);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to retrieve SCiO models.");
            }
        });

        _refreshScioModelsTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Creates new setting objects and replaces the property references. Objects already added to
    /// SettingProperties stay there, because this method does not update that list.
    /// </summary>
    private void CreateSettings()
    {
        // The name must be 1 to 18 characters long and pass ValidateCalibrationName.
        CalibrationNameProperty = new DeviceProperty("name",
            Devices.Properties.Resource.ChamberCalibrationStartState_CreateCalibrationNameProperty_Name,
            null, new FileNamePropertyValueValidator(ValidateCalibrationName)
            {
                MinLength = 1,
                MaxLength = 18,
            }, null, null);

        // Insert counts range from 0 to 3 until InvalidateMoistureModelType lowers the maximum.
        _chamberInsertsPropertyValidator = new NumericPropertyValueValidator(0, 3);
        ChamberInsertsCountProperty = new DeviceProperty("chamberInserts",
            Devices.Properties.Resource
                .ChamberCalibrationStartState_CreateChamberInsertsProperty_Chamber_Inserts,
            Devices.Properties.Resource
                .ChamberCalibrationStartState_CreateChamberInsertsProperty_Number_of_Chamber_Inserts,
            null, _chamberInsertsPropertyValidator, null, null);

        // Values are validated against the available grain types. The pick list shows the
        // supported types plus None.
        GrainModelProperty = new DeviceProperty("GrainModelProperty",
            Devices.Properties.Resource
                .ChamberCalibrationStartState_CreateGrainModelProperty_Grain_Model, null,
            new GrainModelValidator(GrainGage.Commands.MoistureGrainTypeDiscovery.AvailableGrainTypeInformation,
                false),
            new GrainModelPickList(GrainGage.Commands.MoistureGrainTypeDiscovery.SupportedGrainTypeInformation
                .WithNone()), null);

        // The pick list shows only the model types that ShouldDisplayMoistureModelType accepts,
        // formatted by their invariant names.
        MoistureModelTypeProperty = new DeviceProperty("MoistureModelTypeProperty",
            Alta.Properties.Resource.Moisture_Model_Type,
            null, (Func<Task>?)null, new EnumValidator<MoistureModelType>(), new EnumPickListValueFormatter<MoistureModelType>(
                MoistureModelTypeToString, ShouldDisplayMoistureModelType), null);
    }

    /// <summary>
    /// Stores the type and adds or removes a setting only when its current membership differs from
    /// what the type needs, so nothing is added twice. For example, choosing M2 adds the grain
    /// model setting, and switching back to EM2 removes it.
    /// </summary>
    private void InvalidateMoistureModelType(MoistureModelType modelType)
    {
        _modelType = modelType;

        var grainModelPropertyContains = SettingProperties.Contains(GrainModelProperty);
        var scioCropPropertyContains = SettingProperties.Contains(ScioCropProperty);
        var modelTypeRequiresGrainModel = modelType is MoistureModelType.M2;
        // In Prompt mode SCiO never requires the crop setting, because the crop is chosen later in
        // the SCiO start state.
        var modelTypeRequiresScioCrop = modelType is MoistureModelType.SCiO && CalibrationType != ChamberCalibrationType.Prompt;

        if (grainModelPropertyContains != modelTypeRequiresGrainModel)
        {
            if (modelTypeRequiresGrainModel)
            {
                SettingProperties.Add(GrainModelProperty);
            }
            else
            {
                SettingProperties.Remove(GrainModelProperty);
            }
        }

        if (scioCropPropertyContains != modelTypeRequiresScioCrop)
        {
            if (modelTypeRequiresScioCrop)
            {
                SettingProperties.Add(ScioCropProperty);
            }
            else
            {
                SettingProperties.Remove(ScioCropProperty);
            }
        }

        // SCiO allows at most one insert; the other types allow up to three.
        _chamberInsertsPropertyValidator.MaximumValue = modelType is MoistureModelType.SCiO ? 1 : 3;
    }

    private string MoistureModelTypeToString(MoistureModelType value)
    {
        return value.GetInvariantName();
    }

    /// <summary>
    /// EM2 and M2 are listed only without SCiO, and SCiO only with it. Any other enum value throws.
    /// </summary>
    private bool ShouldDisplayMoistureModelType(MoistureModelType value)
    {
        return value switch
        {
            MoistureModelType.EM2 => !IsScioActive,
            MoistureModelType.M2 => !IsScioActive && true,
            MoistureModelType.SCiO => IsScioActive,
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        };
    }

    /// <summary>
    /// Returns false with a message for any non-ASCII character, or for a name that matches an .xml
    /// or .m2m file name in the Curves folder, ignoring case. For example, "corn" is rejected when
    /// Curves holds "Corn.xml". Otherwise it returns true with an empty message.
    /// </summary>
    private Tuple<bool, string> ValidateCalibrationName(string calibrationName)
    {
        if (calibrationName.Any(c => !char.IsAscii(c)))
        {
            return new Tuple<bool, string>(false, Devices.Properties.Resource.ContainsAnInvalidCharacter);
        }

        // Only the top level of Curves is searched; subfolders are not checked.
        var curveDirectory = Path.Combine(_configuration.ConfigurationRoot, "Curves");
        foreach (var calibration in Directory.GetFiles(curveDirectory, "*.xml")
                     .Concat(Directory.GetFiles(curveDirectory, "*.m2m")))
        {
            if (calibrationName.Equals(Path.GetFileNameWithoutExtension(calibration),
                    StringComparison.OrdinalIgnoreCase))
            {
                return new Tuple<bool, string>(false, Devices.Properties.Resource.ACalibrationWithThisNameAlreadyExists);
            }
        }

        return new Tuple<bool, string>(true, string.Empty);
    }

    /// <summary>
    /// One entry in the mode selector, pairing a calibration type with the display name and
    /// description shown for it.
    /// </summary>
    public class ChamberCalibrationTypeDescriptor
    {
        public ChamberCalibrationTypeDescriptor(ChamberCalibrationType calibrationType, string name,
            string description)
        {
            CalibrationType = calibrationType;
            Description = description;
            Name = name;
        }

        public ChamberCalibrationType CalibrationType { get; }
        public string Description { get; }
        public string Name { get; }
    }
}
