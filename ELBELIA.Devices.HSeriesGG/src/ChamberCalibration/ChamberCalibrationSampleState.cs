/*
 * Collects reference samples for a grain gage chamber calibration and decides when enough data
 * exists to finish it. Each RunSample call starts one device cycle, and sub-cycle events from the
 * gage are turned into CycleInfo rows that are appended to Samples. Each row is stamped with the
 * KnownMoisture and KnownTestWeight values held at that moment. InvalidateCanTransition and
 * Transition both count the same Samples list to decide whether the calibration type has enough
 * data. Transition then either returns to this state for more sampling or sends the finish
 * commands and moves on to FinishChamberCalibration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Calibration;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration;

/// <summary>
/// A calibration state whose transitions either point back at itself, so sampling continues, or
/// forward to the finishing state.
/// </summary>
public class ChamberCalibrationSampleState : ChamberCalibrationState
{
    /// <summary>
    /// Optional reference curve; when null, Transition asks the user to pick one if the samples
    /// cannot stand alone.
    /// </summary>
    private readonly MoistureCurve _baseCalibration;
    private readonly string _calibrationName;
    private readonly int _chamberInsertsCount;
    /// <summary>
    /// Not readonly because Transition can switch a Full calibration to MoistureCurve when only one
    /// moisture value was sampled.
    /// </summary>
    private ChamberCalibrationType _calibrationType;

    /// <summary>
    /// Reset to zero at the start of each RunSample and incremented by OnSubCycleCompleted, so it
    /// counts sub-cycles of the current run only.
    /// </summary>
    private int _subCycleCount;
    /// <summary>
    /// Reference constituent values entered by the user; every sub-cycle row copies them under
    /// lowercased keys for the offset calculation.
    /// </summary>
    public Dictionary<string, string> KnownConstituents { get; set; } = new();

    /// <summary>
    /// Accumulates rows from every run and is not cleared by any code in this class.
    /// </summary>
    public IList<CycleInfo> Samples { get; } = new List<CycleInfo>();

    public ChamberCalibrationSampleState(
        string calibrationName,
        int chamberInsertsCount,
        IH2GrainGage grainGage,
        H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider,
        ILoggerFactory loggerFactory,
        ChamberCalibrationType calibrationType,
        MoistureCurve baseCalibration)
        : base(grainGage, calibrator, serviceProvider, loggerFactory)
    {
        _calibrationName = calibrationName;
        _baseCalibration = baseCalibration;
        _calibrationType = calibrationType;

        _chamberInsertsCount = chamberInsertsCount;

        // Picks the prompt for the calibration type. For Full, a stationary gage asks for moisture
        // only, and other gages ask for both moisture and test weight. Any other enum value
        // throws.
        Message = calibrationType switch
        {
            ChamberCalibrationType.MoistureCurve or ChamberCalibrationType.MoistureAdjust or
                ChamberCalibrationType.M2Adjust => Resource.EnterKnownMoisture,
            ChamberCalibrationType.ScioAdjust => Resource.Enter_known_constituent_values_for_the_sample_,
            ChamberCalibrationType.TestWeight =>
                global::ELBELIA.Alta.Properties.Resource
                    .CalibrationSampleState_CalibrationSampleState_Enter_the_known_test_weight_for_the_sample_,
            ChamberCalibrationType.Full => grainGage.GrainGageType switch
            {
                GrainGageType.Stationary => Resource
                    .CalibrationSampleState_CalibrationSampleState_Enter_the_known_Moisture_for_the_sample_,
                _ => Resource.EnterKnownMoistureTestWeight,
            },
            _ => throw new ArgumentOutOfRangeException(nameof(calibrationType), calibrationType, null)
        };
        TransitionMessage = Resource.Processing;

        // The user cannot leave the calibration while this state is active.
        CanExitCalibration = false;
    }

    /// <summary>
    /// Incremented at the start of every RunSample, including runs later rejected by validation,
    /// and reset to zero only by InvalidateCanTransition when Samples is empty.
    /// </summary>
    public int CycleCount { get; private set; }

    public double? KnownMoisture { get; set; }

    /// <summary>
    /// Hides the base member and exposes CustomView only when it is an IView; any other object
    /// reads as null.
    /// </summary>
    public new IView? View
    {
        get => base.CustomView as IView;
        set => base.CustomView = value;
    }

    public ChamberCalibrationCycleViewModel ViewModel { get; set; }

    public double? KnownTestWeight { get; set; }

    public event EventHandler<CycleInfo> DataReceived;

    /// <summary>
    /// Recomputes CanTransition from Samples. It runs in RunSample's finally block so the view
    /// model sees the result even after a failed or cancelled run.
    /// </summary>
    public void InvalidateCanTransition()
    {
        // Groups rows by the part of DisplayCycleNumber before the dot, so "3.1" and "3.2" count
        // as one cycle. This variable counts cycles whose rows carry a test weight.
        var moistureCycles = Samples.Where(n => n.TestWeight2 is not null)
            .GroupBy(n => n.DisplayCycleNumber.Split('.').FirstOrDefault()).Count();

        // This variable counts cycles whose rows carry a known moisture.
        var testWeightCycles = Samples.Where(n => n.Moisture2 is not null)
            .GroupBy(n => n.DisplayCycleNumber.Split('.').FirstOrDefault()).Count();

        var moistures = new List<double>();
        if (Samples.Count > 0)
        {
            // Collects distinct known moisture values. Rows at 15, 15 and 18 give two values,
            // which is enough for MoistureCurve, while 15, 15 and 15 give one.
            foreach (var sample in Samples)
            {
                if (sample.Moisture2 is not null)
                {
                    var moisture = Convert.ToDouble(sample.Moisture2, CultureInfo.InvariantCulture);
                    if (!moistures.Contains(moisture))
                    {
                        moistures.Add(moisture);
                    }
                }
            }
        }
        else
        {
            CycleCount = 0;
        }

        // Each calibration type has its own minimum. Full on a gage with no test weight needs two
        // distinct moistures; otherwise it needs one cycle of each counted kind and two of the
        // second.
        CanTransition = _calibrationType switch
        {
            ChamberCalibrationType.MoistureCurve => moistures.Count >= 2,
            ChamberCalibrationType.MoistureAdjust or ChamberCalibrationType.M2Adjust => moistures.Count >= 1,
            ChamberCalibrationType.ScioAdjust => moistures.Count >= 2,
            ChamberCalibrationType.TestWeight => moistureCycles >= 1,
            ChamberCalibrationType.Full => GrainGage.TestWeightType switch
            {
                TestWeightType.None => moistures.Count >= 2,
                _ => moistureCycles >= 1 && testWeightCycles >= 2,
            },
            _ => throw new ArgumentOutOfRangeException(),
        };
    }

    /// <summary>
    /// Runs one calibration cycle and reports whether it succeeded. On failure it returns the
    /// transition carrying the message and error. Sub-cycle handlers are attached for the duration
    /// of the call and detached in the finally block.
    /// </summary>
    public async Task<(bool success, CalibrationStateTransition? transition)> RunSample(
        CancellationToken cancellationToken)
    {
        // increment sample count
        CycleCount += 1;
        _subCycleCount = 0;

        Logger.LogDebug("Starting chamber calibration cycle number {Cycle}", CycleCount);

        // Subscribed before ProcessSample is sent, so the first sub-cycle event is not missed; the
        // finally block removes them so repeated calls do not stack handlers.
        GrainGage.SubCycleCompleted += OnSubCycleCompleted;
        GrainGage.SubCycleStarted += OnSubCycleStarted;

        try
        {
            // For the SCiO model on an H3 gage, the moisture-disable command is sent before the
            // known values are validated, so a rejected run has already sent it.
            if (Calibrator.MoistureModel == MoistureModelType.SCiO)
            {
                if (GrainGage is IH3GrainGage h3g)
                {
                    // Need to disable this so this device has fresh data sent to its buffer
                    h3g.Commands.H2ControlCommands.MoistureDisable = true;

                    try
                    {
                        await h3g.Commands.H2ControlCommands.Send().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        return (false,
                            new CalibrationStateTransition(Resource.ChamberCalibrationCycleFailed, ex));
                    }

                    // Scio sampling is slow. To save time only switch crops when needed
                    if (h3g.ScioModule.ActiveCrop !=
                        Calibrator.ScioCrop && Calibrator.CalibrationType != ChamberCalibrationType.TestWeight)
                    {
                        await h3g.ScioModule.SetActiveCrop(Calibrator.ScioCrop).ConfigureAwait(false);
                    }
                }
            }

            // At least one known value is required to start a cycle; the message shown depends on
            // gage and calibration type.
            if (KnownMoisture is null && KnownTestWeight is null)
            {
                var message = GetButtonMessage();

                return (false,
                    new CalibrationStateTransition(message,
                        new DeviceCommandException(Resource.CalibrationFailed)));
            }

            // Bounds are inclusive, so 1 and 100 pass and 0.5 fails; a null value matches neither
            // pattern and passes.
            if (KnownMoisture is < 1 or > 100)
            {
                var message = Resource.InvalidMoisture;

                return (false,
                    new CalibrationStateTransition(message,
                        new DeviceCommandException(Resource.CalibrationFailed)));
            }

            if (KnownTestWeight is < 1 or > 100)
            {
                var message = Resource.InvalidTestWeight;

                return (false,
                    new CalibrationStateTransition(message,
                        new DeviceCommandException(Resource.CalibrationFailed)));
            }

            Logger.LogInformation("running calibration sample with moisture: {Moisture} and testweight {TestWeight}",
                KnownMoisture, KnownTestWeight);

            try
            {
                await GrainGage.Commands.Calibration.ProcessSample(KnownMoisture, KnownTestWeight)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return (false,
                    new CalibrationStateTransition(Resource.ChamberCalibrationCycleFailed, ex));
            }

            // The first wait is for the device to report Busy, within 25 seconds.
            var haveSampleException = await Wait(CalibrationCommands.State.Busy,
                Resource.CalibrationCommandTimeout, cancellationToken, 25000);

            if (haveSampleException is not null)
            {
                return (false, haveSampleException);
            }

            // The timeout scales with the sub-cycle count: 4 sub-cycles allow 4 × 10000 + 20000 =
            // 60000 ms.
            var transitionException = await Wait(CalibrationCommands.State.AwaitingSample,
                Resource.TimeoutAwaitingSampleTransition, cancellationToken,
                GrainGage.MaxSubCycleCount * 10000 + 20000);

            if (transitionException is not null)
            {
                return (false, transitionException);
            }

            // The device can report AwaitingSample before the completion event arrives. This block
            // polls every 20 ms for the first sub-cycle and gives up after about 800 ms.
            if (_subCycleCount == 0 || Samples.Count == 0)
            {
                Logger.LogWarning("Have not yet received the sub-cycle completion event to gather data");

                Stopwatch? sw = Stopwatch.StartNew();

                while (_subCycleCount == 0)
                {
                    if (sw.ElapsedMilliseconds > 800)
                    {
                        return (false, new CalibrationStateTransition(global::ELBELIA.Alta.Properties.Resource
                                .CalibrationSampleState_RunSample_Timeout_waiting_for_cycle_data,
                            new InvalidOperationException()));
                    }

                    await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                }

                sw = null;
            }

            // Known values are cleared only after a successful run, so a failed run leaves the
            // user's entries in place for a retry.
            KnownMoisture = null;
            KnownTestWeight = null;

            return (true, null);
        }
        finally
        {
            // remember to invalidate the can transition property so it can recheck the
            // criteria in the ChamberCalibrationCycleViewModel. On cancellation it doesn't
            // update the way it was hoping. It needs to work if the cycle is still running
            InvalidateCanTransition(); // Invalidates to update the transition status
            GrainGage.SubCycleCompleted -= OnSubCycleCompleted;
            GrainGage.SubCycleStarted -= OnSubCycleStarted;

            Logger.LogDebug("Completed chamber calibration sample after {Count} sub-cycles", _subCycleCount);
        }
    }

    /// <summary>
    /// Validates the collected samples and either returns a transition back to this state, returns
    /// null when no reference curve is chosen, or finishes the calibration on the device. On
    /// success it hands the samples to FinishChamberCalibration.
    /// </summary>
    public override async Task<ICalibrationStateTransition?> Transition(CancellationToken cancellationToken)
    {
        // append the total count of samples to the log
        Logger.LogInformation("Chamber calibration transition after {Count} samples", Samples.Count);

        // Count the cycles that have test weight samples
        var testWeightSamples = Samples.Where(n => n.TestWeight2 is not null);
        // Same grouping as InvalidateCanTransition: rows with a test weight, counted once per
        // cycle prefix.
        var testWeightCycles = testWeightSamples
            .GroupBy(n => n.DisplayCycleNumber.Split('.').FirstOrDefault());

        var testWeightCyclesCount = testWeightCycles.Count();

        var moistureSamples = new List<double>();

        if (Samples.Count > 0)
        {
            foreach (var sample in Samples)
            {
                if (sample.Moisture2 is not null)
                {
                    var moisture = Convert.ToDouble(sample.Moisture2, CultureInfo.InvariantCulture);
                    if (!moistureSamples.Contains(moisture))
                    {
                        moistureSamples.Add(moisture);
                    }
                }

                Logger.LogInformation(
                    "Calibration Sample {Cycle} Weight {Weight} Moisture {Moisture} TestWeight {TestWeight} Volt {Plot} OscF {Frequency} OscV {Voltage} ProbeTemp {ProbeTemperature}",
                    sample.DisplayCycleNumber, sample.Weight, sample.Moisture2, sample.TestWeight2,
                    sample.DisplayPlot, sample.OscF, sample.OscV, sample.ProbeTemperature);
            }
        }
        else
        {
            // An empty sample list only shows a warning here; the checks below decide whether to
            // stay in this state.
            await ToastNotification.ShowWarning(Resource.AtLeast1SampleRequiredMessage,
                Resource.SampleRequired).ConfigureAwait(false);
        }

        // Validate that sufficient sample data is captured based on calibration type
        var warningMessage = _calibrationType switch
        {
            ChamberCalibrationType.MoistureCurve when CycleCount < 2 =>
                Resource.Calibration_requires_at_least_2_samples_for_Moisture_Curve,
            ChamberCalibrationType.MoistureAdjust or ChamberCalibrationType.M2Adjust when
                moistureSamples.Count < 1 => Resource.Moisture_sample_is_required,
            ChamberCalibrationType.TestWeight when testWeightCyclesCount < 1 =>
                Resource.Test_weight_sample_is_required_for_sample,
            ChamberCalibrationType.ScioAdjust when CycleCount < 2 =>
                Resource.Calibration_requires_at_least_2_samples_for_Scio,
            ChamberCalibrationType.Full => GrainGage.TestWeightType switch
            {
                TestWeightType.None => moistureSamples.Count < 2
                    ? Resource.At_least_2_moisture_samples_are_required
                    : null,
                _ => testWeightCyclesCount < 1 ? Resource.Test_weight_sample_is_required :
                    moistureSamples.Count < 2 ? Resource.At_least_2_moisture_samples_are_required :
                    null,
            },
            _ => null
        };

        // Moisture values closer than 3 points are suspicious: 14.0 and 16.5 give a range of 2.5
        // and trigger the prompt.
        if (moistureSamples.Count > 1)
        {
            var range = moistureSamples.Max() - moistureSamples.Min();

            if (range < 3)
            {
                // Stays true when the user picks Ignore, which is a no-op. The Return action sets
                // it false, and the state is then re-entered.
                bool ignore = true;
                Logger.LogWarning("Moisture range was only {Range} and expected to be at least 3 percent.", range);

                var warning = await BlockingUserNotification.ShowWarning(Resource.MoistureRangeWarning,
                    Resource.InsufficientMoistureRange, NotificationAction.NoOp(global::ELBELIA.Alta.Properties.Resource
                        .CalibrationSampleState_Transition_Ignore), NotificationAction.ForAction(
                        () => ignore = false, global::ELBELIA.Alta.Properties.Resource.CalibrationSampleState_Transition_Return,
                        true)).ConfigureAwait(false);

                // ignore is read only after this second await finishes, so the chosen action has
                // had its chance to run.
                await warning;

                if (!ignore)
                {
                    return new CalibrationStateTransition(this);
                }
            }
        }

        // With only one moisture sample in Full mode, fall back to a moisture curve calibration
        if (_calibrationType == ChamberCalibrationType.Full && moistureSamples.Count == 1 &&
            testWeightCyclesCount >= 1)
        {
            var updatedCalibrationType = ChamberCalibrationType.MoistureCurve;

            KnownMoisture = null;
            KnownTestWeight = null;
            Message = Resource.EnterKnownMoisture;

            _calibrationType = updatedCalibrationType;
            // The view model is re-initialized with the new type so its inputs and rules match
            // MoistureCurve; a missing constituent list becomes empty.
            ViewModel.Initialize(this, GrainGage, updatedCalibrationType,
                Calibrator.ScioConstituents ?? Array.Empty<string>());

            ViewModel.KnownMoisture = null;
            ViewModel.KnownTestWeight = null;
            ViewModel.CalibrationType = updatedCalibrationType;

            // Return to continue sampling
            return new CalibrationStateTransition(this);
        }

        // Check if a warning message exists and return if validation fails
        if (!string.IsNullOrEmpty(warningMessage))
        {
            UserNotificationPost.SendWarning(warningMessage, global::ELBELIA.Alta.Properties.Resource.Cannot_proceed);
            return new CalibrationStateTransition(this);
        }

        // The && pair binds first: it proceeds with two or more moistures (or SCiO) plus test
        // weight data (or a gage without test weight). ScioAdjust always proceeds. This reads
        // Calibrator.CalibrationType, not _calibrationType, so the fallback above does not change
        // it.
        if ((moistureSamples.Count >= 2 || Calibrator.MoistureModel is MoistureModelType.SCiO) &&
            (testWeightCyclesCount != 0 ||
             GrainGage.TestWeightType is TestWeightType.None) ||
            Calibrator.CalibrationType == ChamberCalibrationType.ScioAdjust)
        {
            // continue with calibration
        }
        else
        {
            // Zero moistures and one moisture each get their own prompt. With two or more, the
            // failing part must be the missing test weight.
            var message = moistureSamples.Count switch
            {
                0 => global::ELBELIA.Alta.Properties.Resource
                    .CalibrationSampleState_Transition_No_moisture_samples_were_provided__To_complete_the_calibration__an_existing_moisture_curve_will_be_used_,
                1 => global::ELBELIA.Alta.Properties.Resource
                    .CalibrationSampleState_Transition_Only_1_moisture_sample_was_provided__To_complete_calibration__select_a_moisture_curve_to_adjust_,
                _ => global::ELBELIA.Alta.Properties.Resource
                    .CalibrationSampleState_Transition_No_test_weight_samples_were_provided__To_complete_calibration__select_an_existing_calibration_to_use_for_test_weight_data_
            };

            // The supplied base curve is used without asking; otherwise the user selects one, and
            // a null selection ends with a null transition.
            if ((_baseCalibration ?? await CalibrationSelectorMessage.SelectCalibration(
                    GrainGage.MoistureCurveConfigurable, message))
                is { } selectedCurve)
            {
                try
                {
                    // The reference curve must be on the device before the finish command, so a
                    // load failure aborts here.
                    await GrainGage.Commands.MoistureCurve.LoadMoistureCurve(selectedCurve);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to store calibration curve. Chamber calibration will be aborted");

                    return new CalibrationStateTransition(
                        global::ELBELIA.Alta.Properties.Resource
                            .CalibrationSampleState_Transition_Failed_to_store_reference_calibration_curve_to_the_GrainGage__Calibration_will_be_aborted_,
                        ex);
                }
            }
            else
            {
                return null;
            }
        }

        try
        {
            await GrainGage.Commands.Calibration.FinishChamberCalibration().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError("Finish chamber calibration command failed.");

            return new CalibrationStateTransition(Resource.FailedToFinishCommand, ex);
        }

        // Wait for the calibration to complete
        var result = await Wait(CalibrationCommands.State.Finished,
            Resource
                .CalibrationSampleState_Transition_Timeout_awaiting_calibration_completion__Power_cycle_GrainGage__reconnect_and_try_again_,
            cancellationToken, 25000);

        if (result is not null)
        {
            return result;
        }

        if (Calibrator.MoistureModel == MoistureModelType.SCiO)
        {
            try
            {
                // A missing crop is stored as an empty string.
                await GrainGage.Commands.MoistureCurve.StoreScioCrop(Calibrator.ScioCrop ?? string.Empty)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new CalibrationStateTransition(
                    global::ELBELIA.Alta.Properties.Resource.ChamberCalibrationSampleState_Transition_Failed_to_store_SCiO_crop_,
                    ex);
            }
        }

        // Stays empty except for ScioAdjust, where offsets come from the measured and reference
        // constituent pairs.
        var offsets = new Dictionary<string, double>();
        if (Calibrator.CalibrationType == ChamberCalibrationType.ScioAdjust)
        {
            offsets = CalculateConstituentOffsets();
        }

        Calibrator.MoistureSamples = Samples;
        return new CalibrationStateTransition(new FinishChamberCalibration(_calibrationName, _chamberInsertsCount,
            GrainGage, Calibrator, ServiceProvider, LoggerFactory, Samples, offsets));
    }

    protected virtual void RaiseDataReceived(CycleInfo e)
    {
        DataReceived?.Invoke(this, e);
    }

    /// <summary>
    /// For each SCiO constituent plus moisture, averages reference minus measured over the rows
    /// that have both values. References of 12.0 and 13.0 against measurements of 11.5 and 12.0
    /// give an offset of (0.5 + 1.0) / 2 = 0.75.
    /// </summary>
    private Dictionary<string, double> CalculateConstituentOffsets()
    {
        var offsets = new Dictionary<string, double>();
        // Names are lowercased to match the lowercased reference keys, and they must be distinct
        // after lowercasing because Dictionary.Add throws on a repeated key.
        foreach (var c in Calibrator.ScioConstituents.Append("moisture")
                     .Select(s => s.ToLowerInvariant()).OrderBy(s => s))
        {
            var pairs = Samples
                .Where(s => s.Constituents.ContainsKey(c) && !string.IsNullOrWhiteSpace(s.Constituents[c])
                                                          && s.ReferenceConstituents.ContainsKey(c) &&
                                                          !string.IsNullOrWhiteSpace(s.ReferenceConstituents[c]))
                .Select(s =>
                    new
                    {
                        Measured = Convert.ToDouble(s.Constituents[c]),
                        Reference = Convert.ToDouble(
                            s.ReferenceConstituents[c])
                    })
                .ToArray();

            if (pairs.Length != 0)
            {
                var diff = pairs.Average(p => p.Reference - p.Measured);
                offsets.Add(c.ToLowerInvariant(), diff);

                Logger.LogInformation("Computed offset {Offset} for constituent {Constituent}.", diff, c);
            }
            else
            {
                Logger.LogInformation(
                    "Not generating offset for constituent {Constituent} because there were no valid samples to average.",
                    c);
            }
        }

        return offsets;
    }

    /// <summary>
    /// A stationary gage always gets the moisture prompt; other gages get a prompt by calibration
    /// type, and unknown types throw.
    /// </summary>
    private string GetButtonMessage()
    {
        return (GrainGage.GrainGageType) switch
        {
            (GrainGageType.Stationary) =>
                Resource.EnterMoistureToCycle,
            _ => (_calibrationType) switch
            {
                (ChamberCalibrationType.MoistureCurve or ChamberCalibrationType.MoistureAdjust or
                    ChamberCalibrationType.M2Adjust) => Resource
                    .EnterMoistureToCycle,
                ChamberCalibrationType.ScioAdjust => Resource.Enter_constituent_values_to_cycle_,
                ChamberCalibrationType.TestWeight =>
                    global::ELBELIA.Alta.Properties.Resource
                        .CalibrationSampleState_GetButtonMessage_Enter_test_weight_to_cycle,
                ChamberCalibrationType.Full => Resource.InvalidMoistureTestWeight,
                _ => throw new ArgumentOutOfRangeException()
            }
        };
    }

    /// <summary>
    /// Runs for each completed sub-cycle while RunSample is subscribed. It reads the gage's current
    /// plot values as display strings and appends one row to Samples.
    /// </summary>
    private void OnSubCycleCompleted(object? sender, SubCycleEventArgs e)
    {
        _subCycleCount += 1;

        Logger.LogInformation("Gathering sub-cycle {Count} calibration data for cycle {CurrentCycle}", _subCycleCount,
            CycleCount);

        var voltage = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(GrainGage.Commands.H2PlotData
            .MoistureVoltage);

        var weight = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(GrainGage.Commands.H2PlotData
            .ChamberWeight);

        var moisture =
            DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(((IGrainMeasurer)GrainGage)
                .MoistureDataSource);

        var oscF = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(GrainGage.Commands.H2PlotData
            .OSCFrequency);

        var oscV = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(GrainGage.Commands.H2PlotData
            .OSCVoltage);

        var probeTemperature = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(GrainGage.Commands
            .H2PlotData.ProbeTemperature);

        // A zero moisture reading is logged as an error, but the row is still recorded.
        if (
            Convert.ToDouble(GrainGage.MoistureDataSource.Value) ==
            0)
        {
            Logger.LogError("Calibration moisture sample was 0");
        }

        // The display number is "cycle.sub-cycle", such as "3.2", which the counting code splits
        // back on the dot.
        var vm = new CycleInfo(voltage, $@"{CycleCount}.{_subCycleCount}", weight, string.Empty, string.Empty,
            false, true, false, plotNumber: CycleCount,
            type: CycleInfo.CycleType.SubCycle,
            maxSubCycleCount: 255,
            observer: 1, totalObservers: GrainGage.TotalObservers)
        {
            Moisture = moisture, M2Moisture = moisture, OscF = oscF, OscV = oscV, ProbeTemperature = probeTemperature
        };

        // Set the Timestamp and reference measures, which are used in the viewmodel for computing offsets.
        vm.Timestamp = DateTime.Now.ToString("G");
        vm.MoistureVoltage = voltage;
        // These stamped known values are what InvalidateCanTransition and Transition count. All
        // sub-cycles of one run share them, because they are cleared only when the run ends.
        vm.Moisture2 = KnownMoisture?.ToString(CultureInfo.InvariantCulture);
        vm.TestWeight2 = KnownTestWeight?.ToString(CultureInfo.InvariantCulture);

        if (GrainGage is IConstituentDataProvider cinfo)
        {
            foreach (var c in cinfo.ConstituentDataSourceProperties)
            {
                // TryAdd keeps the first value for a name, so generic provider constituents win
                // over SCiO module values with the same key.
                vm.Constituents.TryAdd(c.DisplayName,
                    DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(c));
            }

            if
                (GrainGage is IH3GrainGage
                    {
                        ScioModule: not null
                    } h3gg)
            {
                foreach (var c in h3gg.ScioModule.ConstituentDataSourceProperties)
                {
                    vm.Constituents.TryAdd(c.Name.ToLower(),
                        DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(c));
                }
            }
        }

        // Reference keys are lowercased to line up with the names CalculateConstituentOffsets
        // looks up.
        foreach (var item in KnownConstituents)
        {
            vm.ReferenceConstituents.Add(item.Key.ToLowerInvariant(), item.Value);
        }

        if (KnownMoisture.HasValue)
        {
            // KnownConstituents must not already hold a "moisture" key, or this Add throws on the
            // duplicate. The "0.##" format uses the current culture, so 15.456 becomes "15.46".
            vm.ReferenceConstituents.Add("moisture", KnownMoisture.Value.ToString("0.##")); // Rounding to 2 decimal places
        }

        Samples.Add(vm);

        // Raised after the row is added, so listeners already see it in Samples.
        RaiseDataReceived(vm);
    }

    private void OnSubCycleStarted(object? sender, SubCycleEventArgs e)
    {
        // The counter is incremented only on completion, so the sub-cycle now starting is one past
        // it.
        var subCycle = _subCycleCount + 1;

        Logger.LogDebug("Sub-cycle {SubCycle} started during chamber calibration", subCycle);
    }
}
