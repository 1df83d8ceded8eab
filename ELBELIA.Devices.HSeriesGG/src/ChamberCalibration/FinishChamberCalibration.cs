/*
 * Final step of the chamber calibration flow. It takes the instrument's cup volume, full chamber
 * weight, full bucket weight and M2 offset as they stand, queries them again, and refreshes the
 * moisture curve. It then writes the samples to the diagnostic logger and builds a
 * before-and-after summary in Message. Last, it copies the new values and the constituent offsets
 * onto the provider's moisture curve. Initialize runs all of this and calls CreateDisplayMessage
 * and LogCalibrationInfo as helpers. A failed query does not abort the step: it reports an error,
 * leaves NaN for that value and carries on, while Transition always throws, so no state follows
 * this one.
 */
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Alias;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm.Notification;
using Resources = ELBELIA.Alta.Properties.Resource;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration
{
    /// <summary>
    /// Concludes the chamber cuplettes for test weight and chamber volume.
    /// </summary>
    public class FinishChamberCalibration : ChamberCalibrationState
    {
        /// <summary>
        /// Shown as the curve name in the summary; the constructor rejects null or empty, but a
        /// name of only whitespace passes.
        /// </summary>
        readonly string _calibrationName;
        /// <summary>
        /// Not validated here; it goes into the summary text and onto the moisture curve's
        /// ChamberInsertsCount.
        /// </summary>
        readonly int _chamberInsertsCount;
        /// <summary>
        /// Offsets that replace the curve's ConstituentOffsets as a whole in Initialize; they also
        /// serve as the "new" side of the ScioAdjust offset listing.
        /// </summary>
        readonly Dictionary<string, double> _constituentOffsets;
        /// <summary>
        /// Calibration cycles written row by row to the diagnostic log; never null after
        /// construction.
        /// </summary>
        readonly IList<CycleInfo> _samples;

        /// <summary>
        /// Concludes the chamber cups for test weight and chamber volume.
        /// </summary>
        /// <param name="calibrationName"></param>
        /// <param name="chamberInsertsCount"></param>
        /// <param name="grainGage"></param>
        /// <param name="calibrator"></param>
        /// <param name="serviceProvider"></param>
        /// <param name="loggerFactory"></param>
        /// <param name="samples"></param>
        /// <param name="constituentOffsets"></param>
        public FinishChamberCalibration(string calibrationName,
                                        int chamberInsertsCount,
                                        IH2GrainGage grainGage,
                                        H2ChamberCalibration calibrator,
                                        IServiceProvider serviceProvider,
                                        ILoggerFactory loggerFactory,
                                        IList<CycleInfo> samples,
                                        Dictionary<string, double> constituentOffsets)
                                            : base(grainGage,
                                                   calibrator,
                                                   serviceProvider,
                                                   loggerFactory)
        {
            // string.IsNullOrEmpty accepts "   ", so only null and "" are rejected here.
            if (string.IsNullOrEmpty(calibrationName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(calibrationName));
            }

            _calibrationName = calibrationName;
            _chamberInsertsCount = chamberInsertsCount;
            // Null inputs become empty collections so Initialize can enumerate them without
            // checks; an empty offsets dictionary still clears every offset on the curve later.
            _constituentOffsets = constituentOffsets ?? new Dictionary<string, double>();
            _samples = samples ?? new List<CycleInfo>();

            // This state ends the flow, matching Transition, which throws whenever it is called.
            CanTransition = false;
            Logger.LogDebug("Finishing chamber calibration.");
   }

        /// <summary>
        /// Apply calibration config files and set curve settings to the instrument.
        /// </summary>
        /// <returns>Task</returns>
        public override async Task Initialize()
        {
            #region Collect current calibration settings

            // These DeviceSetting handles give the values and also the unit information that
            // CreateDisplayMessage uses to format them.
            var serVolume = GrainGage.Commands.TestWeightSensor.CompensatedChamberVolume;
            var serWeight = GrainGage.Commands.WeightSensor.FullChamberWeight;
            var serBucketWeight = GrainGage.Commands.WeightSensor.FullBucketWeight;

            // Read before any QueryPropertyValue call, so these hold the cached values and become
            // the "old" side of the summary.
            var previousCupVolume = serVolume.Value;
            var previousFullChamberWeight = serWeight.Value;
            var previousFullBucketWeight = serBucketWeight.Value;
            // Taken before RetrieveMoistureCurve refreshes the curve, so it is the offset in
            // effect before the calibration results.
            var previousM2Offset = GrainGage.Commands.MoistureCurve.M2Offset;

            #endregion

            #region Query applied settings

            // Starts as the cached value; a successful query replaces it, and a failure sets it to
            // NaN, so a failed read never passes for a fresh one.
            double newCupVolume = serVolume.Value;

            try
            {
                await serVolume.QueryPropertyValue();
                newCupVolume = serVolume.Value;
            }
            catch (Exception ex)
            {
                // This error is awaited; the bucket weight and moisture curve failures below are
                // posted with SendError without waiting, and in every case Initialize goes on.
                await ToastNotification.ShowError(string.Format(Resources.FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_test_weight_cup_volume___0_, ex.Message), Resources.FinishChamberCalibration_FinishChamberCalibration_Command_Failed);
                // NaN goes on into the summary text and onto newMoistureCurve.EffectiveCupVolume.
                newCupVolume = double.NaN;
            }

            double newFullChamberWeight = serWeight.Value;

            try
            {
                await serWeight.QueryPropertyValue();
                // This query shares the try with the chamber weight, so if it throws,
                // newFullChamberWeight becomes NaN even when serWeight was read, because the
                // assignment below never runs.
                await GrainGage.Commands.WeightSensor.MinimumWeightThreshold.QueryPropertyValue();

                newFullChamberWeight = serWeight.Value;
            }
            catch (Exception ex)
            {
                await ToastNotification.ShowError(string.Format(Resources.FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_full_chamber_weight___0_, ex.Message), Resources.FinishChamberCalibration_FinishChamberCalibration_Command_Failed);
                newFullChamberWeight = double.NaN;
            }

            double newFullBucketWeight = serBucketWeight.Value;

            try
            {
                await serBucketWeight.QueryPropertyValue();
                
                newFullBucketWeight = serBucketWeight.Value;
            }
            catch (Exception ex)
            {
                // Posted without await; the bucket weight becomes NaN and the rest of Initialize
                // still runs.
                ToastNotificationPost.SendError(string.Format(Resources.FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_full_bucket_weight___0_, ex.Message), Resources.FinishChamberCalibration_FinishChamberCalibration_Command_Failed);
                newFullBucketWeight = double.NaN;
            }

            Logger.LogDebug("Retrieving calibrated moisture curve");

            // Refresh the curve for the concluded calibration results.
            try
            {
                // Has to run before M2Offset is read below, so that newM2Offset reflects the
                // concluded curve; if it fails, the read gives whatever offset was already there.
                await GrainGage.Commands.MoistureCurve.RetrieveMoistureCurve();
            }
            catch (Exception ex)
            {
                ToastNotificationPost.SendError(string.Format(Resources.FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_moisture_curve___0_, ex.Message), Resources.FinishChamberCalibration_FinishChamberCalibration_Command_Failed);
            }

            var newM2Offset = GrainGage.Commands.MoistureCurve.M2Offset;
            // The log is skipped when no calibration logger is set. It gets serVolume.Value rather
            // than newCupVolume, so a failed volume query logs the cached volume instead of NaN.
            if (GrainGage.CalibrationLogger != null)
                LogCalibrationInfo(GrainGage.CalibrationLogger, _samples, serVolume.Value, newM2Offset);

            #endregion

            #region Report Calibration Results

            // The provider's curve object is changed in place below. Its ConstituentOffsets goes
            // to CreateDisplayMessage as the "old" offsets before being cleared at the end, so the
            // message must be built first or old and new would match.
            var newMoistureCurve = GrainGage.MoistureCurveProvider.MoistureCurve;
            Message = CreateDisplayMessage(_calibrationName,
                                           _chamberInsertsCount,
                                           serVolume,
                                           previousCupVolume,
                                           newCupVolume,
                                           serWeight,
                                           previousFullChamberWeight,
                                           newFullChamberWeight,
                                           serBucketWeight,
                                           previousFullBucketWeight,
                                           newFullBucketWeight,
                                           previousM2Offset,
                                           newM2Offset,
                                           newMoistureCurve.ConstituentOffsets,
                                           _constituentOffsets);

            // Copies the queried values as they are, including any NaN left by a failed query.
            newMoistureCurve.ChamberInsertsCount = _chamberInsertsCount;
            newMoistureCurve.FullChamberWeight = newFullChamberWeight;
            newMoistureCurve.FullBucketWeight = newFullBucketWeight;
            newMoistureCurve.EffectiveCupVolume = newCupVolume;
            newMoistureCurve.CalibrationTemperature = GrainGage.Commands.MoistureCurve.CalibrationTemp;
            newMoistureCurve.M2GrainModel = GrainGage.Commands.MoistureCurve.M2GrainModel;
            newMoistureCurve.M2Offset = newM2Offset;

            // A stored SCiO crop is kept only when the instrument's moisture sensor is SCiO.
            if (GrainGage.Commands.SystemInfo.MoistureSensorType != MoistureSensorType.SCiO)
            {
                newMoistureCurve.ScioCrop = null;
            }

            // Replace, not merge: a key on the curve that is absent from _constituentOffsets is
            // dropped.
            newMoistureCurve.ConstituentOffsets.Clear();

            foreach (var offset in _constituentOffsets)
            {
                // Add cannot hit a duplicate here, since the source is a dictionary and the target
                // was just cleared.
                newMoistureCurve.ConstituentOffsets.Add(offset.Key, offset.Value);
            }

            Logger.LogInformation("Completed chamber calibration.");
            // The full summary text is also logged at information level.
            Logger.LogInformation(Message);

            #endregion
        }

        /// <summary>
        /// Process transition out of this state to the next valid by returning the next state.
        /// This state can not transition.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">Always, as this state can not transition.</exception>
        public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
        {
            // Always throws, so callers must not ask this final state for a next state.
            throw new InvalidOperationException("The finished chamber calibration state can not transition.");
        }

        /// <summary>
        /// Formats each old and new value in display units with the setting's short unit suffix,
        /// picks a layout by moisture model and gauge type, and appends constituent offsets for
        /// ScioAdjust calibrations.
        /// </summary>
        string CreateDisplayMessage(string calibrationName,
                                    int chamberInsertsCount,
                                    DeviceSetting<double> compensatedChamberVolume,
                                    double previousCupVolume,
                                    double newCupVolume,
                                    DeviceSetting<double> fullChamberWeight,
                                    double previousFullChamberWeight,
                                    double newFullChamberWeight,
                                    DeviceSetting<double> fullBucketWeight,
                                    double previousFullBucketWeight,
                                    double newFullBucketWeight,
                                    float previousM2Offset,
                                    float newM2Offset,
                                    Dictionary<string, double> oldOffsets,
                                    Dictionary<string, double> newOffsets)
        {
            // Used only for the moisture point count in the resource-based layouts.
            var moistureCurves = GrainGage.MoistureCurveProvider.MoistureCurve;

            // Each display string is the converted number, a space, and the short unit of the
            // setting it was read from; the new/old pairs below repeat this pattern per setting.
            var priorVolumeDisplayValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(compensatedChamberVolume,
                                                                                                          previousCupVolume)
                + " "
                + DevicePropertyFormatter.ConvertToDisplayUnitsShort(compensatedChamberVolume.DevicePropertyUnits);

            var newVolumeDisplayValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(compensatedChamberVolume,
                                                                                                          newCupVolume)
                + " "
                + DevicePropertyFormatter.ConvertToDisplayUnitsShort(compensatedChamberVolume.DevicePropertyUnits);

            var priorFullChamberWeightDisplayValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(fullChamberWeight,
                                                                                                                     previousFullChamberWeight)
                + " "
                + DevicePropertyFormatter.ConvertToDisplayUnitsShort(fullChamberWeight.DevicePropertyUnits);

            var newFulLChamberWeightDisplayValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(fullChamberWeight,
                                                                                                                   newFullChamberWeight)
                + " "
                + DevicePropertyFormatter.ConvertToDisplayUnitsShort(fullChamberWeight.DevicePropertyUnits);

            var priorFullBucketWeightDisplayValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(fullBucketWeight,
                                                                                                                    previousFullBucketWeight)
                + " "
                + DevicePropertyFormatter.ConvertToDisplayUnitsShort(fullBucketWeight.DevicePropertyUnits);

            var newFullBucketWeightDisplayValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(fullBucketWeight,
                                                                                                                  newFullBucketWeight)
                + " "
                + DevicePropertyFormatter.ConvertToDisplayUnitsShort(fullBucketWeight.DevicePropertyUnits);

            var chamberCount = chamberInsertsCount.ToString();

            string calibrationResults;

            // There are three summary layouts. SCiO models get an inline English text. Single
            // (H2S, H3S) gauges get only the name, point count and insert count. Every other gauge gets a full
            // before-and-after listing of weights and volume, plus the M2 offset when an M2 grain
            // model is active.
            if (Calibrator.MoistureModel != MoistureModelType.SCiO)
            {
                // Gauge type is checked only for non-SCiO models; the SCiO branch never reads it.
                if (GrainGage.GrainGageType == ELBELIA.Devices.VCG.GrainGageType.Single)
                    calibrationResults = string.Format(ELBELIA.Devices.Properties.Resource.MoistureCalibrationCompleted,
                                               calibrationName,
                                               moistureCurves.MoisturePoints.Count,
                                               chamberCount);
                else
                {
                    // The argument order must match the placeholders of the
                    // ChamberCalibrationCompleted resource, which receives nine values here.
                    calibrationResults = string.Format(ELBELIA.Devices.Properties.Resource.ChamberCalibrationCompleted,
                                                       calibrationName,
                                                       priorFullChamberWeightDisplayValue,
                                                       newFulLChamberWeightDisplayValue,
                                                       priorVolumeDisplayValue,
                                                       newVolumeDisplayValue,
                                                       moistureCurves.MoisturePoints.Count,
                                                       priorFullBucketWeightDisplayValue,
                                                       newFullBucketWeightDisplayValue,
                                                       chamberCount);

                    // Only the full layout can show the M2 offset line, and only when an M2 grain
                    // model is set.
                    if (GrainGage.Commands.MoistureCurve.M2GrainModel != GrainModel.None)
                    {
                        calibrationResults += string.Format(ELBELIA.Devices.Properties.Resource.FinishChamberCalibration_FinishChamberCalibration_, previousM2Offset, newM2Offset);
                    }
                }
            }
            else
            {
                // Fixed English text with CRLF pairs between lines, not a localized resource; the
                // crop comes from ScioCropProperty.Value.
                calibrationResults = $"Chamber Calibration Completed\r\n\r\nName: {calibrationName}\r\n\r\nFull Chamber Weight: old: {priorFullChamberWeightDisplayValue} new: {newFulLChamberWeightDisplayValue}\r\n\r\nFull Bucket Weight: old: {priorFullBucketWeightDisplayValue} new: {newFullBucketWeightDisplayValue}\r\n\r\nCompensated Chamber Volume: old: {priorVolumeDisplayValue} new: {newVolumeDisplayValue}\r\n\r\nSCiO Crop: {GrainGage.Commands.MoistureCurve.ScioCropProperty.Value}\r\n\r\nChamber Inserts Count: {chamberCount}";
            }

            // Checked after the layout choice, so the offset lines can follow any of the layouts.
            if (Calibrator.CalibrationType == ChamberCalibrationType.ScioAdjust)
            {
                // Show constituent offset calibration values

                var constituents = newOffsets.Keys.Union(oldOffsets.Keys).OrderBy(s => s);

                // Keys from both dictionaries, sorted with the default string comparer. With old
                // {protein: 0.5} and new {oil: -0.2, protein: 0.7}, the lines are "Oil Offset:
                // old: 0 new -0.2" and then "Protein Offset: old: 0.5 new 0.7".
                foreach (var constituent in constituents)
                {
                    // Only the first character is upper-cased; an empty key would throw
                    // IndexOutOfRangeException here.
                    var constName = char.ToUpperInvariant(constituent[0]) + constituent.Substring(1);
                    // A key missing from one side shows 0 for that side, and the 0.## format drops
                    // trailing zeros.
                    var oldConstOffset = oldOffsets.TryGetValue(constituent, out var oldConstOffsetValue) ? oldConstOffsetValue : 0;
                    var newConstOffset = newOffsets.TryGetValue(constituent, out var newConstOffsetValue) ? newConstOffsetValue : 0;

                    calibrationResults += $"\r\n\r\n{constName} Offset: old: {oldConstOffset:0.##} new {newConstOffset:0.##}";
                }
            }

            return calibrationResults;
        }

        /// <summary>
        /// Writes a header, then one row per sample, then one final row with the chamber volume and
        /// M2 offset.
        /// </summary>
        void LogCalibrationInfo(IDiagnosticLogger logger, IEnumerable<CycleInfo> samples, double compensatedChamberVolume, float newM2Offset)
        {
            var headers = new[]
            {
                 "CurveName", "GrainType", "Timestamp", "Sample", "RefMoisture (%)", "RefTestWeight (kg/hL)", "OscF (MHz)",
                "OscV (mV)", "ProbeTemp (C)", "ChamberWeight (kg)",
                "TestWeight (kg/hL)", "M2Moisture (%)",  "MoistVolts (V)", "ChamberVolume (cm^3)","Offset (%)"
            };
            // Entries are keyed by these header strings, so renaming one here means renaming the
            // matching key in logEntry or cupEntry.
            foreach (var header in headers)
            {
                logger.AddDiagnosticNameToHeader(header);
            }
            logger.WriteHeader();

            foreach (var sample in samples)
            {
                // double.Parse uses the current culture and is not caught, so a Weight that is not
                // a number throws FormatException out through Initialize.
                var chamberWeight = DevicePropertyFormatter.ConvertBackToDeviceUnits(double.Parse(sample.Weight),
                    GrainGage.Commands.H2PlotData.ChamberWeight.DevicePropertyUnits);
                // The kg column divides this weight by 1000, so it is handled as grams; 300 g in a
                // 400 cm³ chamber gives 300 / 400 * 100 = 75 in the kg/hL column. A zero volume
                // yields Infinity or NaN.
                var testWeight = chamberWeight / compensatedChamberVolume * 100;

                // Sample rows leave the ChamberVolume and Offset columns empty; those two values
                // appear only in cupEntry.
                var logEntry = new Dictionary<string, string>()
                {
                    { "CurveName", GrainGage.Commands.MoistureCurve.CurveName },
                    { "GrainType", GrainGage.Commands.MoistureCurve.M2GrainModel.ToString() },
                    { "Timestamp", sample.Timestamp },
                    { "Sample", sample.DisplayCycleNumber },
                    { "RefMoisture (%)", sample.Moisture2 },
                    { "RefTestWeight (kg/hL)", $"{sample.TestWeight2:F}" },
                    { "OscF (MHz)", sample.OscF },
                    { "OscV (mV)", sample.OscV },
                    { "ProbeTemp (C)", sample.ProbeTemperature },
                    { "ChamberWeight (kg)", $"{chamberWeight / 1000:F}" },
                    { "M2Moisture (%)", sample.M2Moisture },
                    { "MoistVolts (V)", sample.DisplayPlot },
                    { "TestWeight (kg/hL)", $"{testWeight:F}" }
                };
                // Constituent keys are added beside the fixed columns; one that equals an existing
                // key makes Dictionary.Add throw.
                sample.Constituents.ForEach(c => logEntry.Add(c.Key, c.Value));

                logger.LogData(logEntry);
            }

            // The volume is formatted with the invariant culture, but the offset's "F" format uses
            // the current culture.
            var cupEntry = new Dictionary<string, string>()
            {
                { "CurveName", GrainGage.Commands.MoistureCurve.CurveName },
                { "GrainType", GrainGage.Commands.MoistureCurve.M2GrainModel.ToString() },
                { "ChamberVolume (cm^3)", compensatedChamberVolume.ToString(CultureInfo.InvariantCulture) },
                { "Offset (%)", newM2Offset.ToString("F") }
            };
            // This last row holds only the curve name, grain type, volume and offset.
            logger.LogData(cupEntry);
        }
    }
}
