/*
 * Adds two nested helpers to the gage. Synchronizer lets callers wait asynchronously on two
 * separate signals, one for data arrival and one for completion. It reports a cancelled or
 * timed-out wait as false instead of throwing. Both signals are DotNext AsyncManualResetEvents
 * created in the set state, so waits finish at once until the events are reset. Log holds
 * source-generated logging methods for calibration, trip source, tare, enable and disable, glean
 * scripts and cycle data synchronization.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DotNext.Threading;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace ELBELIA.Devices.VCG
{
    public partial class H2GrainGage : VCGDevice, IH2GrainGage
    {
        private sealed partial class Synchronizer
        {
            /// <summary>
            /// Created signaled, so WaitForData returns true immediately while this event stays
            /// set; callers only block after it has been reset and before it is set again.
            /// </summary>
            private readonly AsyncManualResetEvent _dataGate = new AsyncManualResetEvent(true);
            /// <summary>
            /// Gate observed by WaitForCompletion, independent of the data gate; it also starts
            /// signaled, so a completion wait with nothing pending returns true straight away.
            /// </summary>
            private readonly AsyncManualResetEvent _gate = new AsyncManualResetEvent(true);

            /// <summary>
            /// Turns a timeout into a cancellation token and delegates to the token overload. For
            /// example, a two-second timeout yields false if the data gate is still unset after two
            /// seconds. The using disposes the source only after the awaited wait has finished, so
            /// the token stays valid for the whole wait. A negative timeout other than
            /// Timeout.InfiniteTimeSpan makes the CancellationTokenSource constructor throw.
            /// </summary>
            public async Task<bool> WaitForData(TimeSpan timeout)
            {
                using var tokenSource = new CancellationTokenSource(timeout);
                return await WaitForData(tokenSource.Token).ConfigureAwait(false);
            }

            /// <summary>
            /// Returns true once the completion gate is set and false if the token is cancelled
            /// first; with the default token the wait can last indefinitely.
            /// </summary>
            public async ValueTask<bool> WaitForCompletion(CancellationToken cancellationToken = default)
            {
                try
                {
                    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation becomes a plain false so callers can branch on the result; any
                    // exception other than OperationCanceledException still propagates.
                    return false;
                }
            }

            /// <summary>
            /// Same pattern as WaitForCompletion but on the data gate; the TimeSpan overload ends
            /// here, so its timeout surfaces as a false return.
            /// </summary>
            public async ValueTask<bool> WaitForData(CancellationToken cancellationToken = default)
            {
                try
                {
                    await _dataGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // A timeout and a caller's own cancellation both land here and are
                    // indistinguishable from the bool alone.
                    return false;
                }
            }
        }

        private static partial class Log
        {
            /// <summary>
            /// Each method in this class is a partial declaration whose body the LoggerMessage
            /// source generator writes, avoiding template parsing on each call; the level and
            /// template here fix what is logged.
            /// </summary>
            [LoggerMessage(LogLevel.Information, "Running calibration cycle")]
            public static partial void RunningCalibrationCycle(ILogger logger);

            /// <summary>
            /// An Exception parameter is not matched to a template placeholder; the generator
            /// passes it to the logger as the entry's exception, so the stack trace is recorded
            /// alongside the message.
            /// </summary>
            [LoggerMessage(LogLevel.Error, "Calibration cycle failed")]
            public static partial void CalibrationCycleFailed(ILogger logger, Exception exception);

            [LoggerMessage(LogLevel.Information, "Disabling trip source, because external trip source is being configured")]
            public static partial void DisablingTripSource(ILogger logger);

            [LoggerMessage(LogLevel.Information, "Trip source was already disabled and set up for external source")]
            public static partial void TripSourceAlreadyDisabled(ILogger logger);

            /// <summary>
            /// Template placeholders are filled from the parameters by name, so PreviousTripSource
            /// takes previousTripSource; typing it as object accepts any value, boxing value types.
            /// </summary>
            [LoggerMessage(LogLevel.Warning, "Previous trip source is unknown, so default will be assumed {PreviousTripSource}")]
            public static partial void PreviousTripSourceUnknown(ILogger logger, object previousTripSource);

            [LoggerMessage(LogLevel.Information, "Restoring trip source to {TripSource}")]
            public static partial void RestoringTripSource(ILogger logger, object tripSource);

            [LoggerMessage(LogLevel.Information, "Sending software trip cycle request")]
            public static partial void SendingSoftwareTripCycleRequest(ILogger logger);

            [LoggerMessage(LogLevel.Warning, "Unknown GrainGage type {GrainGageType}")]
            public static partial void UnknownGrainGageType(ILogger logger, object grainGageType);

            [LoggerMessage(LogLevel.Warning, "Halt on tare warning setting will not be saved automatically")]
            public static partial void HaltOnTareWarningNotSaved(ILogger logger);

            [LoggerMessage(LogLevel.Information, "Performing Tare")]
            public static partial void PerformingTare(ILogger logger);

            [LoggerMessage(LogLevel.Debug, "Performing tare from script.")]
            public static partial void PerformingTareFromScript(ILogger logger);

            [LoggerMessage(LogLevel.Debug, "Performing tare all command.")]
            public static partial void PerformingTareAllCommand(ILogger logger);

            [LoggerMessage(LogLevel.Debug, "Completed tare")]
            public static partial void CompletedTare(ILogger logger);
            
            [LoggerMessage(LogLevel.Warning, "Graingage type could not be determined")]
            public static partial void GrainGageTypeCouldNotBeDetermined(ILogger logger);

            /// <summary>
            /// The same displayName placeholder is reused by the glean script messages, keeping the
            /// device's display name as one structured field across entries.
            /// </summary>
            [LoggerMessage(LogLevel.Information, "Disabling {DisplayName}")]
            public static partial void Disabling(ILogger logger, object displayName);

            [LoggerMessage(LogLevel.Debug, "Disabling collection mode")]
            public static partial void DisablingCollectionMode(ILogger logger);

            [LoggerMessage(LogLevel.Information, "Exiting glean upon exting diagnostics")]
            public static partial void ExitingGleanUponExitingDiagnostics(ILogger logger);

            [LoggerMessage(LogLevel.Warning, "Load was not called on the device prior to enabling")]
            public static partial void LoadNotCalledPriorToEnabling(ILogger logger);

            [LoggerMessage(LogLevel.Debug, "Detecting H2 Firmware")]
            public static partial void DetectingH2Firmware(ILogger logger);

            /// <summary>
            /// Two placeholders map by name to name and grainGageType, giving separate structured
            /// fields rather than one formatted string.
            /// </summary>
            [LoggerMessage(LogLevel.Information, "Enabling {Name} - {GrainGageType}")]
            public static partial void Enabling(ILogger logger, object name, object grainGageType);

            [LoggerMessage(LogLevel.Debug, "Initializing as {GrainGageType}")]
            public static partial void InitializingAs(ILogger logger, object grainGageType);
            
            /// <summary>
            /// elapsedMilliseconds is logged as given, so the caller decides its unit and
            /// precision; the template labels it in ms.
            /// </summary>
            [LoggerMessage(LogLevel.Information, "Enabled {Name} in {ElapsedMilliseconds} ms")]
            public static partial void Enabled(ILogger logger, object name, object elapsedMilliseconds);

            [LoggerMessage(LogLevel.Information, "Closing isolation gate upon entering diagnostics")]
            public static partial void ClosingIsolationGateUponEnteringDiagnostics(ILogger logger);

            [LoggerMessage(LogLevel.Information, "Dropping separator into measurement configuration upon entering diagnostics")]
            public static partial void DroppingSeparatorUponEnteringDiagnostics(ILogger logger);
            /// <summary>
            /// The method name differs from its message text; callers invoke HandleEnableError and
            /// the entry reads as a device enable failure at Error level with the exception
            /// attached.
            /// </summary>
            [LoggerMessage(LogLevel.Error, "Device failed to enable")]
            public static partial void HandleEnableError(ILogger logger, Exception exception);
            [LoggerMessage(LogLevel.Information, "Attachments asserted lock: {InternalLockState}")]
            public static partial void AttachmentsAssertedLock(ILogger logger, object internalLockState);
            [LoggerMessage(LogLevel.Debug, "No start glean script found for {DisplayName}")]
            public static partial void NoStartGleanScriptFound(ILogger logger, object displayName);
            [LoggerMessage(LogLevel.Debug, "No stop glean script found for {DisplayName}")]
            public static partial void NoStopGleanScriptFound(ILogger logger, object displayName);
            [LoggerMessage(LogLevel.Debug, "Retrieving Cycle Data for cycle: {Cycle}.")]
            public static partial void RetrievingCycleData(ILogger logger, object cycle);
            [LoggerMessage(LogLevel.Warning, "Failed to find weight data for cycle {Cycle}")]
            public static partial void FailedToFindWeightDataForCycle(ILogger logger, object cycle);
            /// <summary>
            /// Three placeholders bind to subCycle, observer and currentCycle by name, so argument
            /// order at the call site must still follow the declaration.
            /// </summary>
            [LoggerMessage(LogLevel.Error, "Failed to find weight data for sub cycle {SubCycle} on observer {Observer} Cycle: {CurrentCycle}")]
            public static partial void FailedToFindWeightDataForSubCycle(ILogger logger, object subCycle, object observer, object currentCycle);
            /// <summary>
            /// Four structured fields are captured. IsFlush and Flushing are separate values, so
            /// both appear in each entry even when they agree.
            /// </summary>
            [LoggerMessage(LogLevel.Debug, "Cycle Started observer: {Observer}, cycle:{Cycle} flushScript:{IsFlush} Flushing:{Flushing}")]
            public static partial void CycleStarted(ILogger logger, object observer, object cycle, object isFlush, object flushing);

            /// <summary>
            /// This message and the related completion messages below are logged at Error level,
            /// marking a synchronization step that did not finish when expected.
            /// </summary>
            [LoggerMessage(LogLevel.Error, "Synchronized vcg sub cycle data completion didn't occur after plot data received")]
            public static partial void SynchronizedVcgSubCycleDataCompletionDidntOccurAfterPlotDataReceived(ILogger logger);
            [LoggerMessage(LogLevel.Error, "Synchronized vcg cycle data completion didn't occur after plot data received")]
            public static partial void SynchronizedVcgCycleDataCompletionDidntOccurAfterPlotDataReceived(ILogger logger);
            [LoggerMessage(LogLevel.Error, "Synchronized vcg sub-cycle data completion didn't occur after cycle data received")]
            public static partial void SynchronizedVcgSubCycleDataCompletionDidntOccurAfterCycleDataReceived(ILogger logger);
            [LoggerMessage(LogLevel.Debug, "Aggregating cycle data with Current Cycle Count: {CurrentVCGCycle}.")]
            public static partial void AggregatingCycleData(ILogger logger, object currentVCGCycle);
            [LoggerMessage(LogLevel.Debug, "Aggregating plot data because of flush with Current Cycle Count: {CurrentVCGCycle}.")]
            public static partial void AggregatingPlotDataBecauseOfFlush(ILogger logger, object currentVCGCycle);
            [LoggerMessage(LogLevel.Debug, "Notifying Cycle Data Received with Current Cycle Count: {CurrentVCGCycle}.")]
            public static partial void NotifyingCycleDataReceived(ILogger logger, object currentVCGCycle);
            /// <summary>
            /// The template prints both counters joined by a colon, for example 12:3 for cycle 12
            /// and sub-cycle 3.
            /// </summary>
            [LoggerMessage(LogLevel.Debug, "Notifying Sub-Cycle Data Received with Current Cycle and Sub-Cycle Count: {CurrentVCGCycle}:{CurrentSubCycle}.")]
            public static partial void NotifyingSubCycleDataReceived(ILogger logger, object currentVCGCycle, object currentSubCycle);
            [LoggerMessage(LogLevel.Error, "Synchronized vcg plot completion didn't occur")]
            public static partial void SynchronizedVcgPlotCompletionDidntOccur(ILogger logger);
            [LoggerMessage(LogLevel.Error, "Synchronized vcg sub-cycle completion didn't occur during cycle completion")]
            public static partial void SynchronizedVcgSubCycleCompletionDidntOccurDuringCycleCompletion(ILogger logger);
            [LoggerMessage(LogLevel.Error, "Synchronized vcg cycle data completion didn't occur during cycle completion")]
            public static partial void SynchronizedVcgCycleDataCompletionDidntOccurDuringCycleCompletion(ILogger logger);
            [LoggerMessage(LogLevel.Debug, "Resetting plot back to {CurrentPlot} on observer {Observer}")]
            public static partial void ResettingPlotBack(ILogger logger, object currentPlot, object observer);
            /// <summary>
            /// CycleScriptType fills the start of the message, so the entry names which script type
            /// was already queued.
            /// </summary>
            [LoggerMessage(LogLevel.Information, "{CycleScriptType} script was already queued when VCG cycle started.")]
            public static partial void ScriptAlreadyQueuedWhenVcgCycleStarted(ILogger logger, object cycleScriptType);
        }
    }
}
