/*
 * Declares, for H2GrainGage, a nested set of structured log calls whose bodies the
 * Microsoft.Extensions.Logging source generator writes from each LoggerMessage attribute. Each
 * method takes the target ILogger first, then values that fill the named placeholders of its
 * message template. Where a method has an Exception parameter, that exception is attached to the
 * entry instead of being printed through a placeholder. Levels run from Debug, which traces the
 * plot, sub-cycle and initialization steps, up to Error for failed waits and attachment handlers.
 * The generated code checks whether a level is enabled before formatting, so at an Information
 * threshold the Debug entries cost almost nothing.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DotNext.Threading;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG
{
    // ReSharper disable once ClassNeverInstantiated.Global
    /// <summary>
    /// GrainGage implementation on a variable cycle gravimeter
    /// </summary>
    public partial class H2GrainGage
    {

        private static partial class Log
        {
            /// <summary>
            /// Placeholders bind to parameters by name, ignoring case: {CurrentCycle} takes
            /// currentCycle, {Observer} takes observer and {ElapsedMilliseconds} takes
            /// elapsedMilliseconds. A rename on one side must be made on the other as well, or the
            /// generator cannot pair them.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug,
                Message = "Plot completed on cycle {CurrentCycle} observer: {Observer} after {ElapsedMilliseconds} ms")]
            public static partial void PlotCompleted(ILogger logger, object currentCycle, object observer,
                object elapsedMilliseconds);

            /// <summary>
            /// Takes no values, so the entry carries only the fixed text at Error level.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message = "Synchronized vcg cycle completion didn't occur during plot completion")]
            public static partial void SynchronizedVcgCycleCompletionDidntOccurDuringPlotCompletion(ILogger logger);

            [LoggerMessage(Level = LogLevel.Error,
                Message = "Synchronized vcg plot data completion didn't occur during plot completion")]
            public static partial void SynchronizedVcgPlotDataCompletionDidntOccurDuringPlotCompletion(ILogger logger);

            /// <summary>
            /// Logged at Information, so it appears at a default threshold, while PlotCompleted
            /// above, at Debug, does not.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information, Message = "VCG Completing flush on observer {Observer}")]
            public static partial void VcgCompletingFlush(ILogger logger, object observer);

            /// <summary>
            /// Warning level so that a script already in the queue stands out. The Debug message
            /// that follows covers the case where queuing early is expected.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning,
                Message = "{CycleScriptType} script was already queued when VCG plot started")]
            public static partial void ScriptAlreadyQueuedWhenVcgPlotStarted(ILogger logger, object cycleScriptType);

            [LoggerMessage(Level = LogLevel.Debug,
                Message =
                    "Queuing the {CycleScriptType} script early on observer {Observer} because a plot lock is present")]
            public static partial void QueuingScriptEarlyBecausePlotLockPresent(ILogger logger, object cycleScriptType,
                object observer);

            [LoggerMessage(Level = LogLevel.Error,
                Message =
                    "Synchronized vcg sub-cycle data completion didn't occur during sub-cycle completion")]
            public static partial void SynchronizedVcgSubCycleDataCompletionDidntOccurDuringSubCycleCompletion(
                ILogger logger);

            /// <summary>
            /// Reports both counts together. For example, subCycleNumber 3 and currentSubCycle 2
            /// render as "H2 received 3 sub cycle start events, but the data aggregator had data
            /// for 2 sub-cycles".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message =
                    "H2 received {SubCycleNumber} sub cycle start events, but the data aggregator had data for {CurrentSubCycle} sub-cycles")]
            public static partial void H2ReceivedSubCycleStartEventsMismatch(ILogger logger, object subCycleNumber,
                object currentSubCycle);

            /// <summary>
            /// Debug level, so with a threshold of Information or above nothing is written for each
            /// sub-cycle.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug,
                Message = "Finished processing sub-cycle {SubCycleNumber}")]
            public static partial void FinishedProcessingSubCycle(ILogger logger, object subCycleNumber);

            /// <summary>
            /// The exception is not named in the template. The generator passes it as the entry's
            /// exception, so logging providers receive it separately from the formatted text.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message = "The task responsible for waiting for sub-cycle data failed")]
            public static partial void TaskResponsibleForWaitingForSubCycleDataFailed(ILogger logger,
                Exception exception);

            /// <summary>
            /// Takes the same shape as the sub-cycle and plot variants around it. Only the fixed
            /// text tells the three waits apart.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message = "The task responsible for waiting for cycle data failed")]
            public static partial void TaskResponsibleForWaitingForCycleDataFailed(ILogger logger,
                Exception exception);

            [LoggerMessage(Level = LogLevel.Error,
                Message = "The task responsible for waiting for plot data failed")]
            public static partial void TaskResponsibleForWaitingForPlotDataFailed(ILogger logger,
                Exception exception);

            /// <summary>
            /// Object parameters such as grainGageType are kept as structured values under their
            /// placeholder name and are written out in their string form when the text is
            /// formatted.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message = "GrainGage tilt calibrations will not be validated for {GrainGageType}")]
            public static partial void GrainGageTiltCalibrationsWillNotBeValidated(ILogger logger,
                object grainGageType);

            [LoggerMessage(Level = LogLevel.Information, Message = "Initialized H2 GrainGage as {GrainGageType}")]
            public static partial void InitializedH2GrainGageAs(ILogger logger,
                object grainGageType);

            /// <summary>
            /// The template names NewValue before OldValue, and the parameters follow that same
            /// order, so callers pass the new system type first.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message =
                    "Updating actuator names because system type changed to {NewValue} from {OldValue}")]
            public static partial void UpdatingActuatorNamesBecauseSystemTypeChanged(ILogger logger, object newValue,
                object oldValue);

            [LoggerMessage(Level = LogLevel.Information,
                Message = "Unregistered the test-weight datasource")]
            public static partial void UnregisteredTestWeightDatasource(ILogger logger);

            /// <summary>
            /// Pairs with UnregisteredTestWeightDatasource above: one entry records removal of the
            /// test-weight source, the other records registration along with the value that caused
            /// it.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message =
                    "Registering the test weight data source because graingage is: {NewValue}")]
            public static partial void RegisteringTestWeightDataSourceBecauseGrainGageIs(ILogger logger,
                object newValue);

            [LoggerMessage(Level = LogLevel.Information, Message = "Starting collection on {Name}")]
            public static partial void StartingCollectionOn(ILogger logger, object name);

            /// <summary>
            /// Carries only the exception. The collection name appears in the earlier
            /// StartingCollectionOn entry rather than here.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message = "Starting collection failed")]
            public static partial void StartingCollectionFailed(ILogger logger, Exception exception);

            [LoggerMessage(Level = LogLevel.Information, Message = "Exiting collection mode {CollectionMode}")]
            public static partial void ExitingCollectionMode(ILogger logger, object collectionMode);

            [LoggerMessage(Level = LogLevel.Information, Message = "Queued plot script for observer {Observer}.")]
            public static partial void QueuedPlotScriptForObserver(ILogger logger, object observer);

            /// <summary>
            /// Logged at Error with the observer, as a counterpart to the Information entry
            /// QueuedPlotScriptForObserver.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message = "Failed to queue plot script for observer {Observer}.")]
            public static partial void FailedToQueuePlotScriptForObserver(ILogger logger, object observer);

            [LoggerMessage(Level = LogLevel.Error,
                Message = "failed to request a cycle")]
            public static partial void FailedToRequestCycle(ILogger logger, Exception exception);

            /// <summary>
            /// Warning with no values. The suppression comment above applies only to this member.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning,
                Message = "Flush was already pending previously when flush requested.")]
            // ReSharper disable once UnusedMember.Local
            public static partial void FlushWasAlreadyPendingPreviously(ILogger logger);

            /// <summary>
            /// Warning level with a fixed text that states the setting has been switched to
            /// disabled. It takes no values, so the entry does not record which setting was
            /// changed.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning,
                Message =
                    "Obsolete Halt on Tare Warning: Halt on Tare Warning functionality is obsolete, but it has been found to be enabled. It is now set to disabled.")]
            public static partial void ObsoleteHaltOnTareWarning(ILogger logger);

            [LoggerMessage(Level = LogLevel.Warning,
                Message = "Skipping initialization")]
            public static partial void SkippingInitialization(ILogger logger);

            /// <summary>
            /// The initialization messages from here to VcgWasNotOperationalInExpectedTime take no
            /// values. Only the text and level distinguish them.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug,
                Message = "Node state operational returning.")]
            public static partial void NodeStateOperationalReturning(ILogger logger);

            [LoggerMessage(Level = LogLevel.Debug,
                Message = "Calling HandleInitializationErrors")]
            public static partial void CallingHandleInitializationErrors(ILogger logger);

            [LoggerMessage(Level = LogLevel.Debug,
                Message = "Suppressing initialization errors because they are being ignored")]
            public static partial void SuppressingInitializationErrorsBecauseTheyAreBeingIgnored(ILogger logger);

            /// <summary>
            /// Warning rather than Error, at the same level as SkippingInitialization.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Warning,
                Message = "VCG was not operational in the expected time")]
            public static partial void VcgWasNotOperationalInExpectedTime(ILogger logger);

            /// <summary>
            /// Wraps the path in single quotes so that leading or trailing spaces in it remain
            /// visible in the output.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug,
                Message = "No legacy curves folder exists; no curve migration will be performed. '{LegacyCurvesPath}'")]
            public static partial void NoLegacyCurvesFolderExists(ILogger logger, object legacyCurvesPath);


            [LoggerMessage(Level = LogLevel.Debug,
                Message = "found no curves for migration at: '{LegacyCurvesPath}'")]
            public static partial void FoundNoCurvesForMigration(ILogger logger, object legacyCurvesPath);

            /// <summary>
            /// The two messages that follow record which answer was chosen. The discard message
            /// notes that the backup still happens.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message = "Requesting user action to migrate Curves.")]
            public static partial void RequestingUserActionToMigrateCurves(ILogger logger);

            [LoggerMessage(Level = LogLevel.Information, Message = "User selected to migrate curves.")]
            public static partial void UserSelectedToMigrateCurves(ILogger logger);

            [LoggerMessage(Level = LogLevel.Information,
                Message = "User selected to discard previous curves. No migration will occur but backup will.")]
            public static partial void UserSelectedToDiscardPreviousCurves(ILogger logger);

            /// <summary>
            /// Parameter order matches the template: the source path first, then the destination.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message = "Migrating curve found: {OldCurvePath} to {NewCurvePath}")]
            public static partial void MigratingCurveFound(ILogger logger, object oldCurvePath, object newCurvePath);

            /// <summary>
            /// Same pattern as the migration message, with the backup location as the second value.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message = "backing up curve: {OldCurvePath} to {BackupCurvePath}")]
            public static partial void BackingUpCurve(ILogger logger, object oldCurvePath, object backupCurvePath);

            [LoggerMessage(Level = LogLevel.Information, Message = "removing old curve: {OldCurvePath}")]
            public static partial void RemovingOldCurve(ILogger logger, object oldCurvePath);

            /// <summary>
            /// Debug entry naming the kind of data. The Information entry further down reports how
            /// long the notification took for the same dataType.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Debug,
                Message = "Notifying attachments {DataType} data received")]
            public static partial void NotifyingAttachmentsDataReceived(ILogger logger, object dataType);

            /// <summary>
            /// Error with only the exception. The text places the failure inside an attachment's
            /// own handler.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message =
                    "An error occurred in an attachment while handling received data")]
            public static partial void NotifyAttachmentsDataReceivedError(ILogger logger, Exception exception);

            /// <summary>
            /// The template puts ElapsedMilliseconds before DataType, and the parameters follow
            /// that order. For example, 12 and "cycle" render as "It took 12 ms to notify
            /// attachments that cycle was retrieved".
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message =
                    "It took {ElapsedMilliseconds} ms to notify attachments that {DataType} was retrieved")]
            public static partial void ItTookMsToNotifyAttachments(ILogger logger, object elapsedMilliseconds,
                object dataType);

            /// <summary>
            /// Separate from the attachment-handler error above: this text describes a failure in
            /// the notification step as a whole.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message = "An error occurred while notifying attachments of received data")]
            public static partial void NotifyAttachmentsDataReceivedFinalError(ILogger logger, Exception exception);

            /// <summary>
            /// Information level even though the text describes a state that the button is not
            /// expected to allow.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Information,
                Message = "Countdown expired and Cycle Already Queued. Cycle button should not allow this.")]
            public static partial void CountdownExpiredAndCycleAlreadyQueued(ILogger logger);

            [LoggerMessage(Level = LogLevel.Information,
                Message = "Configuring graingage as {GrainGageType}")]
            public static partial void ConfiguringGrainGageAs(ILogger logger, object grainGageType);

            /// <summary>
            /// Error that carries only the exception. The text ties it to collecting the
            /// H3-specific part of the session data.
            /// </summary>
            [LoggerMessage(Level = LogLevel.Error,
                Message = "Error occurred while collecting H3-specific session data")]
            public static partial void ErrorOccurredWhileCollectingH3SpecificSessionData(ILogger logger,
                Exception exception);
        }
    }
}
