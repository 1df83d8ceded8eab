/*
 * Drives one step of a chamber calibration. The user enters reference moisture, test weight or
 * constituent values and starts a sample, and each finished sample appears as a row in the cycle
 * list. Initialize must run first: it hooks the gauge's cycle request and the sample state's data
 * events, and sets which entries are shown for the calibration type. A cycle hands the entered
 * values to the sample state through Apply, runs the sample off the UI thread and adds a summary
 * row with its own delete command. Deleting asks for confirmation, removes the sample on the gauge
 * by its position, then drops and renumbers the rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JetBrains.Annotations;
using DynamicData;
using ELBELIA.Alta;
using ELBELIA.Alta.Calibration;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HSeriesGG.ChamberCalibration;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.ViewModels;

/// <summary>
/// Initiates a cycle and lets the user enter a known moisture and tw if necessary.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class ChamberCalibrationCycleViewModel : CycleDataQuadViewModel, ICustomCalibrationViewModel
{
    /// <summary>
    /// Read-only view of the constituent source list, filled by the binding set up in the
    /// constructor and exposed as ConstituentEntryViewModels.
    /// </summary>
    private readonly ReadOnlyObservableCollection<ReferenceValueEntryViewModel> _constituentEntryViewModels;
    private readonly SourceList<ReferenceValueEntryViewModel> _constituentEntryViewModelsSource;
    /// <summary>
    /// Keeps the source list binding alive; Dispose releases it before the source list itself.
    /// </summary>
    private readonly IDisposable _constituentEntryViewModelsSourceSubscription;
    private readonly ILoggerFactory _loggerFactory;
    [ObservableProperty]
    private bool _canProceedNext;

    [ObservableProperty]
    private string _chamberCalibrationHelpStr;

    [ObservableProperty]
    private string _cycleColorForeground = ColorConstants.White;

    /// <summary>
    /// Null until Initialize. Together with _state, it decides whether event handlers are attached.
    /// </summary>
    private IH2GrainGage _gateway;

    [ObservableProperty]
    private bool _hasM2Moisture;

    [ObservableProperty]
    private bool _hasMoisture;

    [ObservableProperty]
    private bool _hasTestWeight = true;
    /// <summary>
    /// The reference values used by the most recent cycle, kept so LastValue can put them back; a
    /// constituent key can hold null.
    /// </summary>
    private double? _lastMoisture;
    private readonly Dictionary<string, double?> _lastConstituents = new Dictionary<string, double?>();
    private double? _lastTestWeight;

    [ObservableProperty]
    private bool _propertiesAreReadOnly;

    /// <summary>
    /// Null until Initialize; CanExecuteTransition returns false while it is null.
    /// </summary>
    private ChamberCalibrationSampleState _state;

    [ObservableProperty]
    private string _transitionMessage;


    /// <summary>
    /// Gives the button its ready look and builds the fixed moisture and test weight entries;
    /// constituent entries come later from Initialize.
    /// </summary>
    public ChamberCalibrationCycleViewModel(IMapStorageAccess mapStorageAccess,
        IPlotDataPersistenceNotifier plotDataPersistenceNotifier, IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory)
        : base(mapStorageAccess, plotDataPersistenceNotifier, dispatcher, loggerFactory)
    {
        _loggerFactory = loggerFactory;
        ShowCycleIcon = true;
        Status = Resource.RunSample;
        CycleColor = ColorConstants.MaterialGreen;

        TestWeightEntryViewModel = new ReferenceValueEntryViewModel(Alta.Properties.Resource.Test_Weight,
            TestWeightDisplayUnits, 1, 200, _loggerFactory.CreateLogger<ReferenceValueEntryViewModel>());
        // Changes to the entry, such as its value or errors, re-evaluate whether LastValue and
        // Cycle can run.
        TestWeightEntryViewModel.ObservePropertyChanged().Subscribe(_ =>
        {
            LastValueCommand.InvalidateCanExecute();
            CycleCommand.InvalidateCanExecute();
        }).DisposeWith(this);

        MoistureEntryViewModel = new ReferenceValueEntryViewModel(Alta.Properties.Resource.Moisture, "%", 1, 100,
            _loggerFactory.CreateLogger<ReferenceValueEntryViewModel>());
        MoistureEntryViewModel.ObservePropertyChanged().Subscribe(_ =>
        {
            LastValueCommand.InvalidateCanExecute();
            CycleCommand.InvalidateCanExecute();
        }).DisposeWith(this);

        _constituentEntryViewModelsSource = new SourceList<ReferenceValueEntryViewModel>();
        // Changes to the source list reach the bound collection on the UI dispatcher. 25 is
        // DynamicData's reset threshold: a larger batch of changes is applied as a reset.
        _constituentEntryViewModelsSourceSubscription = _constituentEntryViewModelsSource.Connect()
            .ObserveOnUI(dispatcher)
            .Bind(out _constituentEntryViewModels,25)
            .Subscribe();
    }

    /// <summary>
    /// The type of calibration.
    /// </summary>
    public ChamberCalibrationType CalibrationType { get; set; }

    /// <summary>
    /// The constituents to enter values for if it's a SCIO.
    /// </summary>
    public IReadOnlyList<ReferenceValueEntryViewModel> ConstituentEntryViewModels => _constituentEntryViewModels;

    /// <summary>
    /// determines if moisture is invalid
    /// </summary>
    public bool InvalidMoisture => MoistureEntryViewModel.HasErrors && HasMoisture;

    /// <summary>
    /// determines if test weight is invalid
    /// </summary>
    public bool InvalidTestWeight => TestWeightEntryViewModel.HasErrors && HasTestWeight;

    /// <summary>
    /// The moisture to calibrate to. Typically a lab weighted value.
    /// </summary>
    [CanBeNull]
    public double? KnownMoisture
    {
        get => MoistureEntryViewModel.Value;
        set => MoistureEntryViewModel.Value = value;
    }

    /// <summary>
    /// The test weight to calibrate to. Typically a lab weighted value.
    /// </summary>
    [CanBeNull]
    public double? KnownTestWeight
    {
        get => TestWeightEntryViewModel.Value;
        set => TestWeightEntryViewModel.Value = value;
    }

    public ReferenceValueEntryViewModel MoistureEntryViewModel { get; }

    /// <summary>
    /// The test weight units being used.
    /// </summary>
    public string TestWeightDisplayUnits =>
        DevicePropertyFormatter.ConvertToDisplayUnitsShort(GrainGageDataUnits.TestWeightDataSourceUnits);

    /// <summary>
    /// The test weight to calibrate to. Typically a lab weighted value.
    /// </summary>
    public ReferenceValueEntryViewModel TestWeightEntryViewModel { get; }

    /// <summary>
    /// Tells the state whether it can transition to the next step.
    /// </summary>
    public bool CanExecuteTransition()
    {
        // Needs at least one sample in the state, at least one Cycle-type row in CycleData and the
        // state's own consent; a null state makes the first comparison false. The result is also
        // mirrored into CanProceedNext for binding.
        var canProceedNext = _state?.Samples.Count > 0 &&
                             (CycleData?.Any(d => d.Type == CycleInfo.CycleType.Cycle) == true &&
                              _state.CanTransition);
        CanProceedNext = canProceedNext;
        return canProceedNext;
    }

    /// <summary>
    /// Initializes the state.
    /// </summary>
    /// <param name="constituents">Constituents to enter values for if left empty will not load any constituent fields</param>
    public void Initialize(
        ChamberCalibrationSampleState state,
        IH2GrainGage grainGage,
        ChamberCalibrationType type,
        string[] constituents)
    {
        // Handlers are attached only on the first call, when neither a state nor a gauge is held
        // yet.
        if (_state == null && _gateway == null)
        {
            grainGage.CycleRequested += WhenCycleRequested;
            state.DataReceived += OnDataReceived;
        }

        _state = state;
        _gateway = grainGage;

        // Each type sets which reference entries are shown. For example, MoistureCurve shows
        // moisture only, TestWeight shows test weight only and Full shows both. Types not listed,
        // such as Prompt, throw.
        switch (type)
        {
            case ChamberCalibrationType.MoistureCurve:
                HasTestWeight = false;
                HasMoisture = true;
                HasM2Moisture = false;
                ChamberCalibrationHelpStr =
                    Resource.CycleAsManySamplesAsDesiredSamples3;
                TransitionMessage = Resource.ToCompleteCalibration;
                PropertiesAreReadOnly = false;
                break;

            case ChamberCalibrationType.M2Adjust:
                HasTestWeight = false;
                HasMoisture = true;
                HasM2Moisture = true;
                PropertiesAreReadOnly = false;
                TransitionMessage = Resource.ToCompleteCalibration;
                break;

            case ChamberCalibrationType.MoistureAdjust:
                HasTestWeight = false;
                HasMoisture = true;
                HasM2Moisture = false;
                PropertiesAreReadOnly = false;
                ChamberCalibrationHelpStr =
                    Resource.Run_a_moisture_sample_to_use_to_adjust_the_curve_;
                TransitionMessage = Resource.ToCompleteCalibration;
                break;

            case ChamberCalibrationType.ScioAdjust:
                HasTestWeight = false;
                HasMoisture = true;
                HasM2Moisture = false;
                PropertiesAreReadOnly = false;
                ChamberCalibrationHelpStr =
                    Resource.Cycle_unique_samples_with_known_constituent_values__It_is_strongly_recommended_to_run_at_least_20_samples_to_ensure_data_integrity_;
                TransitionMessage = Resource.ToCompleteCalibration;


                // Adds one percent entry per constituent name; an empty array adds none.
                _constituentEntryViewModelsSource.AddRange(constituents.Select(c =>
                    new ReferenceValueEntryViewModel(c, "%", 1, 100,
                        _loggerFactory.CreateLogger<ReferenceValueEntryViewModel>())));
                break;

            case ChamberCalibrationType.TestWeight:
                HasTestWeight = true;
                HasMoisture = false;
                HasM2Moisture = false;
                ChamberCalibrationHelpStr =
                    Resource
                        .ChamberCalibrationCycleViewModel_Initialize_Use_one_sample_clean_to_the_same_degree_as_normally_harvested_and_is_generally_within_3_5__of_sustainable_storage_moisture_level_for_that_type_of_grain__Multiple_cycles_of_this_sample_will_be_averaged_;
                TransitionMessage = Resource.ToCompleteCalibration;
                break;

            case ChamberCalibrationType.Full:
                HasTestWeight = true;
                HasMoisture = true;
                HasM2Moisture = false;
                var firstSampleMessage = grainGage.GrainGageType is GrainGageType.Stationary
                    ? Alta.Properties.Resource.Two_samples_of_different_Moisture_are_required
                    : Resource.StartingWithTheSampleClosest;
                ChamberCalibrationHelpStr =
                    $"{firstSampleMessage}{Environment.NewLine}{Environment.NewLine}{Resource.CycleAsManySamplesAsDesiredCyclesAveraged}";
                TransitionMessage = Resource.ToContinueCalibration;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }

        // Re-evaluated after the switch so the next-step state reflects the state object just
        // stored.
        _state.InvalidateCanTransition();
        CanExecuteTransition();
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Event and list cleanup only runs for managed disposal.
        if (!disposing)
        {
            return;
        }

        _constituentEntryViewModelsSourceSubscription?.Dispose();
        _constituentEntryViewModelsSource?.Dispose();

        // Detaches from the state and gauge that Initialize last stored.
        if (_state != null)
        {
            _state.DataReceived -= OnDataReceived;
        }

        if (_gateway != null)
        {
            _gateway.CycleRequested -= WhenCycleRequested;
        }
    }

    private bool CanCycle()
    {
        // A running cycle blocks another one.
        if (ShowCycleBusy)
        {
            return false;
        }

        // An error only counts when that entry is shown. Then the button turns amber with black
        // text and shows a hint from GetButtonMessage instead of the run label, so each evaluation
        // of CanCycle also updates the button look.
        if (InvalidMoisture || InvalidTestWeight)
        {
            CycleColorForeground = ColorConstants.Black;
            CycleColor = ColorConstants.MaterialAmber;
            Status = GetButtonMessage();

            return false;
        }

        CycleColorForeground = ColorConstants.White;
        CycleColor = ColorConstants.MaterialGreen;
        Status = Resource.RunSample;

        return true;
    }


    /// <summary>
    /// Runs after the user confirms. It deletes the sample on the gauge, then removes its rows
    /// locally, with a progress message shown for the whole operation and disposed in finally.
    /// </summary>
    private async Task ConfirmDelete(CycleInfo result)
    {
        var msg =
            await ProgressMessage.ShowAsync();
        try
        {
            await Task.Run(async () =>
            {
                var cycles = CycleData.Where(d => d.Type == CycleInfo.CycleType.Cycle).ToList();
                // The gauge index is the row's position among Cycle-type rows only; with rows
                // Cycle A, Cycle B, Cycle C, deleting B sends index 1.
                var index = cycles.IndexOf(result);

                Logger.LogInformation("Deleting calibration sample {CycleNumber} at index {Index}", result.DisplayCycleNumber, index);
                var cycleInfos = new List<CycleInfo>();

                try
                {
                    // If the gauge call throws, an error toast is shown and no local row is
                    // removed.
                    await _gateway.Commands.Calibration.DeleteSample((byte)index).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to delete sample");
                    await ToastNotification.ShowError(string.Format(Resource.ChamberCalibrationCycleViewModel_ConfirmDelete_Failed_to_receive_firmware_response_for_deletion_of__0_, result.DisplayCycleNumber), Resource.DeletionFailed);
                    return;
                }

                // Rows with the deleted plot number are collected and dropped from the state's
                // samples, and every other row after the first match moves down one plot. With
                // plots 1, 2, 3 and plot 2 deleted, plot 3 becomes 2 while plot 1 is unchanged.
                foreach (var s in CycleData)
                {
                    if (s.PlotNumber == result.PlotNumber)
                    {
                        cycleInfos.Add(s);
                        _state.Samples.Remove(s);
                    }
                    else if (cycleInfos.Count > 0)
                    {
                        s.PlotNumber -= 1;
                    }
                }

                CycleDataSource.RemoveMany(cycleInfos);
                _state.InvalidateCanTransition();
                CanExecuteTransition();

                // With no samples left, the reference values are cleared in both the entries and
                // the state, and the entries become editable again.
                if (_state.Samples.Count == 0)
                {
                    KnownMoisture = null;
                    KnownTestWeight = null;
                    _state.KnownMoisture = null;
                    _state.KnownTestWeight = null;
                    PropertiesAreReadOnly = false;
                }
            });
        }
        finally
        {
            if (msg != null)
            {
                await msg.DisposeAsync();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanCycle))]
    private async Task Cycle()
    {
        // Warns and stops when neither value is entered or, for Full, when a shown entry is empty.
        // For example, a MoistureCurve run with moisture 14 and no test weight passes, while a
        // Full run with test weight shown but empty stops.
        if (KnownTestWeight == null && KnownMoisture == null ||
            CalibrationType == ChamberCalibrationType.Full &&
            (HasTestWeight && KnownTestWeight == null || HasMoisture && KnownMoisture == null))
        {
            await UserNotification.ShowWarning(Resource.ReferenceSampleRequiredForCalibrationCycle, Resource.ReferenceValueRequired);
            return;
        }

        Logger.LogDebug("Performing chamber calibration cycle");
        ShowCycleBusy = true;
        Status = Resource.Cycling;
        CycleColor = ColorConstants.MaterialRed;

#pragma warning disable CA1416
        // The sample run is cancelled after two minutes.
        var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(2));
#pragma warning restore CA1416
        try
        {
            // PerformCalibrationCycle returns null on failure, and then no row is added.
            var result = await Task.Run(() => PerformCalibrationCycle(cancellationTokenSource));
            if (result != null)
            {
                result.DeleteCommand = new RelayCommand(() => Delete(result));
                CycleDataSource.Add(result);
            }

            ShowCycleBusy = false;
            ShowCycleIcon = true;
            CycleColor = ColorConstants.MaterialGreen;
            Status = Resource.RunSample;
            CycleCommand.InvalidateCanExecute();
            LastValueCommand.InvalidateCanExecute();
            CanExecuteTransition();

            // Full keeps the entered values for the next sample; other types clear them, and their
            // constituent values below too.
            if (CalibrationType == ChamberCalibrationType.Full)
            {
                var moisture = KnownMoisture;
                var testWeight = KnownTestWeight;
                KnownMoisture = moisture;
                KnownTestWeight = testWeight;
            }
            else
            {
                KnownMoisture = null;
                KnownTestWeight = null;
            }

            if (CalibrationType != ChamberCalibrationType.Full)
            {
                ConstituentEntryViewModels?.ForEach(vm => vm.Value = null);
            }


            // After a Full sample with test weight shown, the entries are locked until all samples
            // are deleted.
            PropertiesAreReadOnly = CalibrationType == ChamberCalibrationType.Full && HasTestWeight;
        }
        finally
        {
            cancellationTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Hands the entered reference values to the sample state, which tags the sub-cycle rows of
    /// the next sample with them.
    /// </summary>
    [RelayCommand]
    private Task Apply()
    {
        if (_state != null)
        {
            // Moisture is passed when either moisture flag is set and test weight only when it is
            // shown; otherwise null is passed.
            _state.KnownMoisture = HasMoisture || HasM2Moisture ? KnownMoisture : null;
            _state.KnownTestWeight = HasTestWeight ? KnownTestWeight : null;
            // Only constituents with a value are passed, keyed by display name and written with
            // the invariant culture, so 12.5 becomes "12.5" whatever the UI culture.
            _state.KnownConstituents = ConstituentEntryViewModels
                .Where(c => c.Value != null)
                .ToDictionary(c => c.DisplayName, c => c.Value!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs one calibration sample on the gauge with the entered reference values and returns the
    /// cycle row that sums it up, or null when the sample failed (the failure is shown).
    /// </summary>
    private async Task<CycleInfo?> PerformCalibrationCycle(CancellationTokenSource cancellationTokenSource)
    {
        await Apply();
        // Captured before the run so LastValue can restore them even if the sample fails.
        _lastMoisture = KnownMoisture;
        _lastTestWeight = KnownTestWeight;
        _lastConstituents.Clear();
        foreach (var entry in ConstituentEntryViewModels)
        {
            _lastConstituents[entry.DisplayName] = entry.Value;
        }

        // On failure, the transition's error message is shown, or an empty message when there is
        // none.
        var (success, transition) = await _state.RunSample(cancellationTokenSource.Token);
        if (!success)
        {
            await ToastNotification.ShowError(transition?.ErrorMessage ?? string.Empty, Resource.ChamberCalibrationCycleFailed);
            return null;
        }

        // The summary row is built from the last sample in the state, with the state's cycle count
        // as both its display number and cycle number; when there is no sample, the result is
        // null.
        var last = _state.Samples.LastOrDefault();
        return last == null
            ? null
            : new CycleInfo(last.DisplayPlot, _state.CycleCount.ToString(), last.Weight, last.Moisture, last.TestWeight,
                false, true, false, _state.CycleCount, CycleInfo.CycleType.Cycle, MaxSubCycleCount, 1,
                _gateway.TotalObservers)
            {
                Moisture2 = last.Moisture2, TestWeight2 = last.TestWeight2
            };
    }

    /// <summary>
    /// Shows a confirmation; only the Delete action runs ConfirmDelete, and Cancel does nothing.
    /// </summary>
    private Task Delete(CycleInfo result)
    {
        return UserNotification.ShowWarning(
            string.Format(Resource.ConfirmSampleDeletionMessage,
                result.DisplayCycleNumber),
            Resource.ConfirmDelete,
            NotificationAction.ForAction(() => ConfirmDelete(result), Resource.Delete, true),
                NotificationAction.NoOp(Resource.Cancel));
    }

    private string GetButtonMessage()
    {
        // Stationary gauges always get the moisture hint, whatever the calibration type.
        if (_gateway?.GrainGageType is GrainGageType.Stationary)
        {
            return Resource.EnterMoistureToCycle;
        }

        switch (CalibrationType)
        {
            case ChamberCalibrationType.MoistureCurve:
            case ChamberCalibrationType.MoistureAdjust:
            case ChamberCalibrationType.M2Adjust:
                return Resource.EnterMoistureToCycle;
            case ChamberCalibrationType.TestWeight:
                return Alta.Properties.Resource.CalibrationSampleState_GetButtonMessage_Enter_test_weight_to_cycle;
            case ChamberCalibrationType.ScioAdjust:
                return Resource.Enter_constituent_values_to_cycle;
            case ChamberCalibrationType.Full:
            case ChamberCalibrationType.Prompt:
                return Resource.InvalidMoistureTestWeight;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// There is something to load once a last moisture, test weight or constituent value is held.
    /// </summary>
    private bool CanLoadLastValue() => _lastMoisture != null || _lastTestWeight != null || _lastConstituents.Count > 0;

    /// <summary>
    /// Moisture and test weight are restored only when a value was held, so an empty held value
    /// leaves the entry unchanged. Constituents are matched by display name, and a held null clears
    /// that entry.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadLastValue))]
    private void LastValue()
    {
        if (_lastMoisture != null)
        {
            KnownMoisture = _lastMoisture.Value;
        }

        if (_lastTestWeight != null)
        {
            KnownTestWeight = _lastTestWeight.Value;
        }

        foreach (var pair in _lastConstituents)
        {
            var entry = ConstituentEntryViewModels?.FirstOrDefault(c => c.DisplayName == pair.Key);
            if (entry != null)
            {
                entry.Value = pair.Value;
            }
        }
    }

    /// <summary>
    /// Receives rows from the sample state as measurements finish, shows the completed number in
    /// the status and adds the row to the list.
    /// </summary>
    private void OnDataReceived(object sender, CycleInfo e)
    {
        Logger.LogInformation("Completed chamber calibration sample: {CycleNumber} - {Plot} volts. Weight: {Weight}",
            e.DisplayCycleNumber, e.DisplayPlot, e.Weight);
        Status = Resource.CompletedMeasurement_ + e.DisplayCycleNumber;

        CycleDataSource.Add(e);
    }

    /// <summary>
    /// Runs when the gauge asks for a cycle. The same CanCycle check as the button applies, and the
    /// cycle runs in the background with failures only logged.
    /// </summary>
    private void WhenCycleRequested(object sender, EventArgs e)
    {
        if (CanCycle())
        {
            Task.Run(Cycle).SafeFireAndForget(ex => Logger?.LogError(ex, @"Cycle task failed"));
        }
    }
}
