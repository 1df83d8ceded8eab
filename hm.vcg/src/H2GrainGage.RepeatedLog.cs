/*
 * Declares the logging calls for H2GrainGage as compile-time generated LoggerMessage methods,
 * grouped in a private nested static class so that only H2GrainGage code can reach them. Each
 * attribute fixes a method's level and message template, and the source generator writes the
 * partial bodies. A generated body checks whether its level is enabled on the passed logger before
 * it formats anything. Named placeholders are filled from the method parameters whose names match,
 * and they are also kept as structured properties under the placeholder names. The messages cover
 * calibration, trip source, tare, enable and initialization, diagnostics, cycle, sub-cycle and
 * plot data, collection, and curve migration.
 */
using Microsoft.Extensions.Logging;

using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;

using global::ELBELIA.Devices.ColumnFeeders;
using global::ELBELIA.Devices.Control;
using global::ELBELIA.Devices.DeviceProperties;
using global::ELBELIA.Devices.VCG.Firmware;

using static System.Array;
using static System.Math;
using static System.String;

namespace ELBELIA.Devices.VCG
{
    public partial class H2GrainGage
    {
        private static partial class Log
        {
            /// <summary>
            /// With no placeholders the text is fixed, so a call does nothing beyond the level
            /// check and writing that one line; the generator locates the ILogger parameter by its
            /// type.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Running calibration cycle")]
            public static partial void RunningCalibrationCycle(ILogger log);

            /// <summary>
            /// Error level, but the method takes only the logger, so the entry carries the fixed
            /// text and no exception object; the other Error-level methods below have the same
            /// shape.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "Calibration cycle failed")]
            public static partial void CalibrationCycleFailed(ILogger log);

            /// <summary>
            /// Written when an external trip source is being configured; its partner below is the
            /// case where nothing needs disabling.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Disabling trip source, because external trip source is being configured")]
            public static partial void DisablingTripSource(ILogger log);

            [LoggerMessage(Level = LogLevel.Information, Message = "Trip source was already disabled and set up for external source")]
            public static partial void TripSourceAlreadyDisabled(ILogger log);

            /// <summary>
            /// The placeholder {PreviousTripSource} is bound to the parameter previousTripSource
            /// because the match ignores case. Renaming either side without the other is reported
            /// by the generator at build time.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning, Message = "Previous trip source is unknown, so default will be assumed {PreviousTripSource}")]
            public static partial void PreviousTripSourceUnknown(ILogger log, string previousTripSource);

            /// <summary>
            /// tripSource may be null, and the standard log formatter renders a null argument as
            /// "(null)" in the text.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Restoring trip source to {TripSource}")]
            public static partial void RestoringTripSource(ILogger log, string? tripSource);

            /// <summary>
            /// Fixed-text Information entry with no arguments.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Sending software trip cycle request")]
            public static partial void SendingSoftwareTripCycleRequest(ILogger log);

            /// <summary>
            /// A non-null enum value prints as its member name. A value with no defined member
            /// prints as its number, and null prints as "(null)".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning, Message = "Unknown GrainGage type {GrainGageType}")]
            public static partial void UnknownGrainGageType(ILogger log, GrainGageType? grainGageType);

            /// <summary>
            /// Warning level, so it still appears under the default Information minimum level.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning, Message = "Halt on tare warning setting will not be saved automatically")]
            public static partial void HaltOnTareWarningNotSaved(ILogger log);

            /// <summary>
            /// Of the four tare messages, only this one is Information. Under an Information
            /// minimum, a tare shows just this line, while the script, tare-all and completion
            /// lines need Debug enabled.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Performing Tare")]
            public static partial void PerformingTare(ILogger log);

            /// <summary>
            /// Debug level; a generated call is a cheap no-op when Debug is disabled.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Performing tare from script.")]
            public static partial void PerformingTareFromScript(ILogger log);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Performing tare all command.")]
            public static partial void PerformingTareAllCommand(ILogger log);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Completed tare")]
            public static partial void CompletedTare(ILogger log);

            /// <summary>
            /// Warning with no argument, so the entry does not say which value was examined.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning, Message = "Graingage type could not be determined")]
            public static partial void GrainGageTypeCouldNotBeDetermined(ILogger log);

            /// <summary>
            /// displayName is non-nullable here, unlike the name parameters of the enable messages
            /// further down.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Disabling {DisplayName}")]
            public static partial void Disabling(ILogger log, string displayName);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Disabling collection mode")]
            public static partial void DisablingCollectionMode(ILogger log);

            [LoggerMessage(Level = LogLevel.Information, Message = "Exiting glean upon exting diagnostics")]
            public static partial void ExitingGleanUponExitingDiagnostics(ILogger log);

            /// <summary>
            /// Warning level; the text refers to Load being called before enabling.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning, Message = "Load was not called on the device prior to enabling")]
            public static partial void LoadNotCalledPriorToEnabling(ILogger log);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Detecting H2 Firmware")]
            public static partial void DetectingH2Firmware(ILogger log);

            /// <summary>
            /// name may be null. For a name "G1", the entry reads "Enabling G1 - " followed by the
            /// enum member name.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Enabling {Name} - {GrainGageType}")]
            public static partial void Enabling(ILogger log, string? name, GrainGageType grainGageType);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Initializing as {GrainGageType}")]
            public static partial void InitializingAs(ILogger log, GrainGageType grainGageType);

            /// <summary>
            /// elapsedMilliseconds is a long; a value of 1534 gives "Enabled G1 in 1534 ms", and
            /// ElapsedMilliseconds stays a numeric property for queries.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Enabled {Name} in {ElapsedMilliseconds} ms")]
            public static partial void Enabled(ILogger log, string? name, long elapsedMilliseconds);

            /// <summary>
            /// The two diagnostics-entry messages, this one and the next, are separate calls so
            /// each step is logged on its own line.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Closing isolation gate upon entering diagnostics")]
            public static partial void ClosingIsolationGateUponEnteringDiagnostics(ILogger log);

            [LoggerMessage(Level = LogLevel.Information, Message = "Dropping separator into measurement configuration upon entering diagnostics")]
            public static partial void DroppingSeparatorUponEnteringDiagnostics(ILogger log);

            /// <summary>
            /// This parameter is named logger rather than log; the generator finds the ILogger by
            /// type, so the name has no effect.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "Device failed to enable")]
            public static partial void HandleEnableError(ILogger logger);

            /// <summary>
            /// internalLockState is a nullable string and prints "(null)" when absent.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Attachments asserted lock: {InternalLockState}")]
            public static partial void AttachmentsAssertedLock(ILogger log, string? internalLockState);

            [LoggerMessage(Level = LogLevel.Debug, Message = "No start glean script found for {DisplayName}")]
            public static partial void NoStartGleanScriptFound(ILogger log, string displayName);

            [LoggerMessage(Level = LogLevel.Debug, Message = "No stop glean script found for {DisplayName}")]
            public static partial void NoStopGleanScriptFound(ILogger log, string displayName);

            /// <summary>
            /// uint cycle; the property key is Cycle, the same key that the failure warning below
            /// uses.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Retrieving Cycle Data for cycle: {Cycle}.")]
            public static partial void RetrievingCycleData(ILogger log, uint cycle);
            
            [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to find weight data for cycle {Cycle}")]
            public static partial void FailedToFindWeightDataForCycle(ILogger log, uint cycle);

            /// <summary>
            /// Three arguments in template order: sub-cycle, observer, current cycle. Arguments
            /// bind by name, not position, so reordering the parameters leaves the text unchanged.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "Failed to find weight data for sub cycle {SubCycle} on observer {Observer} Cycle: {CurrentCycle}")]
            public static partial void FailedToFindWeightDataForSubCycle(ILogger log, uint subCycle, string observer, uint currentCycle);

            /// <summary>
            /// The bool values print as True or False. Observer "A", cycle 7, isFlush true and
            /// flushing false give "Cycle Started observer: A, cycle:7 flushScript:True
            /// Flushing:False".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Cycle Started observer: {Observer}, cycle:{Cycle} flushScript:{IsFlush} Flushing:{Flushing}")]
            public static partial void CycleStarted(ILogger log, string observer, uint cycle, bool isFlush, bool flushing);

            /// <summary>
            /// Starts a group of fixed-text Error entries, each naming which synchronized
            /// completion did not occur and after which data arrived.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg sub cycle data completion didn't occur after plot data received")]
            public static partial void SynchronizedVcgSubCycleDataCompletionDidntOccurAfterPlotDataReceived(ILogger log);

            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg cycle data completion didn't occur after plot data received")]
            public static partial void SynchronizedVcgCycleDataCompletionDidntOccurAfterPlotDataReceived(ILogger log);

            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg sub-cycle data completion didn't occur after cycle data received")]
            public static partial void SynchronizedVcgSubCycleDataCompletionDidntOccurAfterCycleDataReceived(ILogger log);

            /// <summary>
            /// Debug entry that carries the current cycle count as the CurrentVCGCycle property, a
            /// key shared by the next three templates.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Aggregating cycle data with Current Cycle Count: {CurrentVCGCycle}.")]
            public static partial void AggregatingCycleData(ILogger log, uint currentVCGCycle);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Aggregating plot data because of flush with Current Cycle Count: {CurrentVCGCycle}.")]
            public static partial void AggregatingPlotDataBecauseOfFlush(ILogger log, uint currentVCGCycle);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Notifying Cycle Data Received with Current Cycle Count: {CurrentVCGCycle}.")]
            public static partial void NotifyingCycleDataReceived(ILogger log, uint currentVCGCycle);

            /// <summary>
            /// The two counts are joined by a colon in the text: cycle 12 and sub-cycle 3 give
            /// "...Count: 12:3."
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Notifying Sub-Cycle Data Received with Current Cycle and Sub-Cycle Count: {CurrentVCGCycle}:{CurrentSubCycle}.")]
            public static partial void NotifyingSubCycleDataReceived(ILogger log, uint currentVCGCycle, uint currentSubCycle);

            /// <summary>
            /// Fixed-text Error with no cycle or observer argument.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg plot completion didn't occur")]
            public static partial void SynchronizedVcgPlotCompletionDidntOccur(ILogger log);

            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg sub-cycle completion didn't occur during cycle completion")]
            public static partial void SynchronizedVcgSubCycleCompletionDidntOccurDuringCycleCompletion(ILogger log);

            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg cycle data completion didn't occur during cycle completion")]
            public static partial void SynchronizedVcgCycleDataCompletionDidntOccurDuringCycleCompletion(ILogger log);

            /// <summary>
            /// currentPlot is a byte, so the logged value lies between 0 and 255.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Resetting plot back to {CurrentPlot} on observer {Observer}")]
            public static partial void ResettingPlotBack(ILogger log, byte currentPlot, string observer);

            /// <summary>
            /// Information level, while the similar plot-start message below is Warning, so a
            /// Warning-only filter keeps only the plot-start case.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "{CycleScriptType} script was already queued when VCG cycle started.")]
            public static partial void ScriptAlreadyQueuedWhenVcgCycleStarted(ILogger log, string cycleScriptType);

            /// <summary>
            /// Three values: cycle, observer and elapsed time. Cycle 5, observer "B" and 820 give
            /// "Plot completed on cycle 5 observer: B after 820 ms".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Plot completed on cycle {CurrentCycle} observer: {Observer} after {ElapsedMilliseconds} ms")]
            public static partial void PlotCompleted(ILogger log, uint currentCycle, string observer, long elapsedMilliseconds);

            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg cycle completion didn't occur during plot completion")]
            public static partial void SynchronizedVcgCycleCompletionDidntOccurDuringPlotCompletion(ILogger log);

            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg plot data completion didn't occur during plot completion")]
            public static partial void SynchronizedVcgPlotDataCompletionDidntOccurDuringPlotCompletion(ILogger log);

            /// <summary>
            /// Information entry keyed by observer only.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "VCG Completing flush on observer {Observer}")]
            public static partial void VcgCompletingFlush(ILogger log, string observer);

            [LoggerMessage(Level = LogLevel.Warning, Message = "{CycleScriptType} script was already queued when VCG plot started")]
            public static partial void ScriptAlreadyQueuedWhenVcgPlotStarted(ILogger log, string cycleScriptType);

            /// <summary>
            /// Debug entry with two strings, the script type and the observer.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Queuing the {CycleScriptType} script early on observer {Observer} because a plot lock is present")]
            public static partial void QueuingScriptEarlyBecausePlotLockPresent(ILogger log, string cycleScriptType, string observer);

            /// <summary>
            /// Last fixed-text Error in the synchronized-completion group.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "Synchronized vcg sub-cycle data completion didn't occur during sub-cycle completion")]
            public static partial void SynchronizedVcgSubCycleDataCompletionDidntOccurDuringSubCycleCompletion(ILogger log);

            /// <summary>
            /// Compares a nullable count with a plain one. Values 3 and 2 read "H2 received 3 sub
            /// cycle start events, but the data aggregator had data for 2 sub-cycles", and a null
            /// first value prints "(null)".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "H2 received {SubCycleNumber} sub cycle start events, but the data aggregator had data for {CurrentSubCycle} sub-cycles")]
            public static partial void H2ReceivedSubCycleStartEventsMismatch(ILogger log, uint? subCycleNumber, uint currentSubCycle);

            /// <summary>
            /// subCycleNumber is nullable, so a missing number is written as "(null)" instead of a
            /// digit.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Finished processing sub-cycle {SubCycleNumber}")]
            public static partial void FinishedProcessingSubCycle(ILogger log, uint? subCycleNumber);

            /// <summary>
            /// First of three Error entries for failed waiting tasks, covering sub-cycle, cycle and
            /// plot data; none takes an exception argument.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "The task responsible for waiting for sub-cycle data failed")]
            public static partial void TaskResponsibleForWaitingForSubCycleDataFailed(ILogger logger);

            [LoggerMessage(Level = LogLevel.Error, Message = "The task responsible for waiting for cycle data failed")]
            public static partial void TaskResponsibleForWaitingForCycleDataFailed(ILogger logger);

            [LoggerMessage(Level = LogLevel.Error, Message = "The task responsible for waiting for plot data failed")]
            public static partial void TaskResponsibleForWaitingForPlotDataFailed(ILogger logger);

            /// <summary>
            /// The enum value is non-nullable here, so the text always names a member or its
            /// number.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "GrainGage tilt calibrations will not be validated for {GrainGageType}")]
            public static partial void GrainGageTiltCalibrationsWillNotBeValidated(ILogger log, GrainGageType grainGageType);

            [LoggerMessage(Level = LogLevel.Information, Message = "Initialized H2 GrainGage as {GrainGageType}")]
            public static partial void InitializedH2GrainGageAs(ILogger log, GrainGageType grainGageType);

            /// <summary>
            /// The new value comes first in both the template and the parameter list; the text
            /// reads "changed to new from old".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Updating actuator names because system type changed to {NewValue} from {OldValue}")]
            public static partial void UpdatingActuatorNamesBecauseSystemTypeChanged(ILogger log, SystemType newValue, SystemType oldValue);

            /// <summary>
            /// Fixed text with no argument; paired with the registration message below.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Unregistered the test-weight datasource")]
            public static partial void UnregisteredTestWeightDatasource(ILogger log);

            /// <summary>
            /// newValue is a nullable GrainGageType and may print as "(null)".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Registering the test weight data source because graingage is: {NewValue}")]
            public static partial void RegisteringTestWeightDataSourceBecauseGrainGageIs(ILogger log, GrainGageType? newValue);

            /// <summary>
            /// name is a non-nullable string and is written as the Name property.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Starting collection on {Name}")]
            public static partial void StartingCollectionOn(ILogger log, string name);

            [LoggerMessage(Level = LogLevel.Error, Message = "Starting collection failed")]
            public static partial void StartingCollectionFailed(ILogger log);

            /// <summary>
            /// CollectionMode is an enum and prints by member name.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Exiting collection mode {CollectionMode}")]
            public static partial void ExitingCollectionMode(ILogger log, CollectionMode collectionMode);

            /// <summary>
            /// The queued and failed-to-queue plot-script messages share the Observer key, so one
            /// query on that property finds both.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Queued plot script for observer {Observer}.")]
            public static partial void QueuedPlotScriptForObserver(ILogger log, string observer);

            [LoggerMessage(Level = LogLevel.Error, Message = "Failed to queue plot script for observer {Observer}.")]
            public static partial void FailedToQueuePlotScriptForObserver(ILogger log, string observer);

            /// <summary>
            /// Fixed Error text with no argument.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "failed to request a cycle")]
            public static partial void FailedToRequestCycle(ILogger log);

            [LoggerMessage(Level = LogLevel.Warning, Message = "Flush was already pending previously when flush requested.")]
            public static partial void FlushWasAlreadyPendingPreviously(ILogger log);

            /// <summary>
            /// Warning whose text says the setting has been set to disabled; the method itself only
            /// writes the entry.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning, Message = "Obsolete Halt on Tare Warning: Halt on Tare Warning functionality is obsolete, but it has been found to be enabled. It is now set to disabled.")]
            public static partial void ObsoleteHaltOnTareWarning(ILogger logger);

            /// <summary>
            /// The initialization messages from here through the operational-time warning mix Debug
            /// and Warning. With Debug off, only the skip and timeout warnings appear.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping initialization")]
            public static partial void SkippingInitialization(ILogger logger);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Node state operational returning.")]
            public static partial void NodeStateOperationalReturning(ILogger logger);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Calling HandleInitializationErrors")]
            public static partial void CallingHandleInitializationErrors(ILogger logger);

            [LoggerMessage(Level = LogLevel.Debug, Message = "Suppressing initialization errors because they are being ignored")]
            public static partial void SuppressingInitializationErrorsBecauseTheyAreBeingIgnored(ILogger logger);

            [LoggerMessage(Level = LogLevel.Warning, Message = "VCG was not operational in the expected time")]
            public static partial void VcgWasNotOperationalInExpectedTime(ILogger logger);

            /// <summary>
            /// The template quotes the path, so an empty legacyCurvesPath still shows as '' in the
            /// text.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "No legacy curves folder exists; no curve migration will be performed. '{LegacyCurvesPath}'")]
            public static partial void NoLegacyCurvesFolderExists(ILogger logger, string legacyCurvesPath);

            [LoggerMessage(Level = LogLevel.Debug, Message = "found no curves for migration at: '{LegacyCurvesPath}'")]
            public static partial void FoundNoCurvesForMigration(ILogger logger, string legacyCurvesPath);

            /// <summary>
            /// Starts the curve-migration messages; the user's choice is logged by one of the next
            /// two entries.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Requesting user action to migrate Curves.")]
            public static partial void RequestingUserActionToMigrateCurves(ILogger logger);

            [LoggerMessage(Level = LogLevel.Information, Message = "User selected to migrate curves.")]
            public static partial void UserSelectedToMigrateCurves(ILogger logger);

            [LoggerMessage(Level = LogLevel.Information, Message = "User selected to discard previous curves. No migration will occur but backup will.")]
            public static partial void UserSelectedToDiscardPreviousCurves(ILogger logger);

            /// <summary>
            /// Two paths in template order, old then new; MigratingCurveFound, BackingUpCurve and
            /// RemovingOldCurve all key the source path as OldCurvePath.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Migrating curve found: {OldCurvePath} to {NewCurvePath}")]
            public static partial void MigratingCurveFound(ILogger logger, string oldCurvePath, string newCurvePath);

            [LoggerMessage(Level = LogLevel.Information, Message = "backing up curve: {OldCurvePath} to {BackupCurvePath}")]
            public static partial void BackingUpCurve(ILogger logger, string oldCurvePath, string backupCurvePath);

            [LoggerMessage(Level = LogLevel.Information, Message = "removing old curve: {OldCurvePath}")]
            public static partial void RemovingOldCurve(ILogger logger, string oldCurvePath);

            /// <summary>
            /// dataType is a free string that fills the DataType key, which the timing message
            /// below shares.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug, Message = "Notifying attachments {DataType} data received")]
            public static partial void NotifyingAttachmentsDataReceived(ILogger logger, string dataType);

            /// <summary>
            /// Error per attachment with fixed text; the attachment is not identified in the entry.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "An error occurred in an attachment while handling received data")]
            public static partial void NotifyAttachmentsDataReceivedError(ILogger logger);

            /// <summary>
            /// The elapsed time comes before the data type in both the template and the parameters:
            /// 40 and "plot" give "It took 40 ms to notify attachments that plot was retrieved".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "It took {ElapsedMilliseconds} ms to notify attachments that {DataType} was retrieved")]
            public static partial void ItTookMsToNotifyAttachments(ILogger logger, long elapsedMilliseconds, string dataType);

            [LoggerMessage(Level = LogLevel.Error, Message = "An error occurred while notifying attachments of received data")]
            public static partial void NotifyAttachmentsDataReceivedFinalError(ILogger logger);

            /// <summary>
            /// Information level despite the text describing a state the cycle button is expected
            /// to prevent.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Countdown expired and Cycle Already Queued. Cycle button should not allow this.")]
            public static partial void CountdownExpiredAndCycleAlreadyQueued(ILogger logger);

            /// <summary>
            /// Nullable enum; null prints as "(null)".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "Configuring graingage as {GrainGageType}")]
            public static partial void ConfiguringGrainGageAs(ILogger logger, GrainGageType? grainGageType);

            /// <summary>
            /// Fixed Error text with no exception argument or session detail.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error, Message = "Error occurred while collecting H3-specific session data")]
            public static partial void ErrorOccurredWhileCollectingH3SpecificSessionData(ILogger logger);
        }
    }
}
