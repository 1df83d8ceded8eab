/*
 * Declares high-performance structured log methods for the VCG device, covering waits for
 * GrainGage data, settings persistence, error prompts, module detection, initialization, cycle
 * progress and CAN port reconnection. Each method is a partial declaration whose body the
 * Microsoft.Extensions.Logging source generator emits from its LoggerMessage attribute, so the
 * level and template are fixed at compile time. The class is nested, private and static, so only
 * VCGDevice code can call these methods, passing its own ILogger each time. No state is shared
 * between the methods.
 */
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
namespace ELBELIA.Devices.VCG;

public abstract partial class VCGDevice
{
    private static partial class Log
    {
        /// <summary>
        /// The X2 format on the sync placeholder prints the value as at least two uppercase hex
        /// digits, so a syncValue of 10 logs as "0A" and 255 as "FF". Template placeholders bind to
        /// the parameters of the same name, ignoring case.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "Still waiting for {DataName} for {GrainGageDataType} for {Counter}:{SyncValue:X2}")]
        public static partial void StillWaitingForData(ILogger logger, string dataName, GrainGageDataType grainGageDataType, int counter, int syncValue);

        /// <summary>
        /// The elapsed value is stated in milliseconds and is a long. The missing handlers are
        /// passed as one preformatted string because the template has a single slot for them.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "Not all the {GrainGageDataType} data handlers ({MissingData}) have received data for counter value {Counter} after {Elapsed} ms")]
        public static partial void NotAllDataHandlersReceived(ILogger logger, GrainGageDataType grainGageDataType, string missingData, int counter, long elapsed);

        [LoggerMessage(LogLevel.Warning, "Retry await {GrainGageDataType} data received")]
        public static partial void RetryAwaitDataReceived(ILogger logger, GrainGageDataType grainGageDataType);

        /// <summary>
        /// This logs at Information level, unlike the other wait messages, which log at Warning or
        /// Debug. It records both the awaited counter and the current cycle counter, so the two can
        /// be compared.
        /// </summary>
        [LoggerMessage(LogLevel.Information, "Took {Elapsed} ms to await {GrainGageDataType} {Counter} data, CurrentCycleCounter {Cycle}")]
        public static partial void TookTimeToAwaitData(ILogger logger, long elapsed, GrainGageDataType grainGageDataType, int counter, int cycle);

        /// <summary>
        /// This logs at Debug level, so the generated code skips formatting the remaining-data
        /// string unless Debug is enabled for this logger.
        /// </summary>
        [LoggerMessage(LogLevel.Debug, "There is still outstanding {GrainGageDataType} data: {RemainingUnrequired}")]
        public static partial void OutstandingDataRemaining(ILogger logger, GrainGageDataType grainGageDataType, string remainingUnrequired);

        [LoggerMessage(LogLevel.Information, "Settings are being saved in a disconnected state to a shadow file")]
        public static partial void SettingsSavedToShadowFile(ILogger logger);

        [LoggerMessage(LogLevel.Debug, "Persisting settings to disk at {Path}")]
        public static partial void PersistingSettingsToDisk(ILogger logger, string path);

        /// <summary>
        /// The newline in the template places the changes text on its own line after the heading.
        /// </summary>
        [LoggerMessage(LogLevel.Information, "Settings DIFF:\n{Changes}")]
        public static partial void SettingsDiff(ILogger logger, string changes);

        /// <summary>
        /// The exception parameter has no placeholder in the template, so the generator passes it
        /// to the logger as the entry's exception rather than formatting it into the message.
        /// </summary>
        [LoggerMessage(LogLevel.Error, "An error occurred while saving settings")]
        public static partial void ErrorPersistingSettings(ILogger logger, Exception ex);

        /// <summary>
        /// Both captions go into the message, so the entry shows which prompt was already pending
        /// and which new one was raised alongside it.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "Error message {PendingCaption} is already pending when {Caption} was also raised")]
        public static partial void ErrorMessageAlreadyPending(ILogger logger, string pendingCaption, string caption);

        /// <summary>
        /// The status is passed as the ModuleStatus enum. It is rendered by the logger's normal
        /// value formatting.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "{Module} module status is: {Status}")]
        public static partial void ModuleStatusChanged(ILogger logger, string module, ModuleStatus status);

        [LoggerMessage(LogLevel.Information, "Module '{Module}' has connected")]
        public static partial void ModuleConnected(ILogger logger, string module);

        [LoggerMessage(LogLevel.Information, "Detected {Module} with status {Status}")]
        public static partial void DetectedModuleWithStatus(ILogger logger, string module, ModuleStatus status);

        [LoggerMessage(LogLevel.Warning, "Detected actuator module {Module} after the GrainGage was enabled")]
        public static partial void DetectedActuatorModuleAfterEnabled(ILogger logger, string module);

        /// <summary>
        /// Takes no arguments, so the generated method only checks the Warning level and writes the
        /// fixed text.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "Command processor existed previously when device was enabled")]
        public static partial void CommandProcessorExistedPreviously(ILogger logger);

        [LoggerMessage(LogLevel.Debug, "Disabling {VcgDevice} {Device}")]
        public static partial void DisablingDevice(ILogger logger, string vcgDevice, string device);

        [LoggerMessage(LogLevel.Warning, "Skipping module validation")]
        public static partial void SkippingModuleValidation(ILogger logger);

        /// <summary>
        /// The text is fixed and generic, so the details are carried only by the attached
        /// exception.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "An unknown warning occurred")]
        public static partial void LogWarningException(ILogger logger, Exception ex);

        [LoggerMessage(LogLevel.Warning, "There are pending user errors awaiting response")]
        public static partial void PendingUserErrorsAwaitingResponse(ILogger logger);

        [LoggerMessage(LogLevel.Error, "Timeout awaiting pending user response to initialization errors")]
        public static partial void TimeoutAwaitingUserResponse(ILogger logger);

        [LoggerMessage(LogLevel.Warning, "{Count} VCG errors are being ignored")]
        public static partial void VcgErrorsBeingIgnored(ILogger logger, int count);

        [LoggerMessage(LogLevel.Debug, "No errors to handle.")]
        public static partial void NoErrorsToHandle(ILogger logger);

        /// <summary>
        /// Only the count and the first error are logged, not every error in the set.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "{Count} errors detected after initialization. First: {Error}")]
        public static partial void ErrorsDetectedAfterInitialization(ILogger logger, int count, VcgErrors error);

        /// <summary>
        /// The type placeholder is followed by the literal "H2" in the message text.
        /// </summary>
        [LoggerMessage(LogLevel.Debug, "Running initialization script for {GrainGageType} H2")]
        public static partial void RunningInitializationScript(ILogger logger, GrainGageType grainGageType);
        [LoggerMessage(LogLevel.Debug, "Completed initialiation via script")]
        public static partial void CompletedInitializationViaScript(ILogger logger);
        [LoggerMessage(LogLevel.Information, "No initialization script found.  Fallback to VCG command initialization")]
        public static partial void NoInitializationScriptFound(ILogger logger);

        /// <summary>
        /// The template placeholder is spelled Fromvalue while the parameter is fromvalue. Binding
        /// ignores case, so the two still match. Both values are nullable objects and are formatted
        /// as given.
        /// </summary>
        [LoggerMessage(LogLevel.Information, "{Property} changed from {Fromvalue} to {ToValue} while loading temporary settings, but is not a registered setting")]
        public static partial void PropertyChangedNotRegisteredSetting(ILogger logger, string property, object? fromvalue, object? toValue);

        [LoggerMessage(LogLevel.Information, "Found {Count} shadow settings that conflict with current GrainGage settings")]
        public static partial void FoundShadowSettingsConflict(ILogger logger, int count);


        /// <summary>
        /// Cycle positions are written as P(plot).C(cycle).S(subcycle).O(observer) followed by the
        /// flush flag. For example, plot 2, cycle 5, subcycle 1, observer 0 and no flush logs as
        /// P2.C5.S1.O0.F:False.
        /// </summary>
        [LoggerMessage(LogLevel.Information, "Completing cycle P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}.F:{IsFlush}")]
        public static partial void CompletingCycle(ILogger logger, int plot, int cycle, int subCycle, int observer, bool isFlush);

        /// <summary>
        /// The subcycle is written as a literal S0 rather than taken from a parameter, so a
        /// starting cycle always shows subcycle zero. The flush flag here has no colon after the F.
        /// </summary>
        [LoggerMessage(LogLevel.Information, "Starting cycle P{Plot}.C{Cycle}.S0.O{Observer}.F{IsFlush}")]
        public static partial void StartingCycle(ILogger logger, int plot, int cycle, int observer, bool isFlush);

        [LoggerMessage(LogLevel.Debug, "Completed plot P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}")]
        public static partial void CompletedPlot(ILogger logger, int plot, int cycle, int subCycle, int observer);

        /// <summary>
        /// The cycle and subcycle are fixed as C0.S0, so only the plot and observer vary. Plot 3,
        /// observer 1 logs as P3.C0.S0.O1.
        /// </summary>
        [LoggerMessage(LogLevel.Information, "Starting plot P{Plot}.C0.S0.O{Observer}")]
        public static partial void StartingPlot(ILogger logger, int plot, int observer);

        /// <summary>
        /// Subcycle start and completion log at Debug, while cycle-level start and completion log
        /// at Information.
        /// </summary>
        [LoggerMessage(LogLevel.Debug, "Completed sub cycle P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}.F:{IsFlush}")]
        public static partial void CompletedSubCycle(ILogger logger, int plot, int cycle, int subCycle, int observer, bool isFlush);

        [LoggerMessage(LogLevel.Debug, "Starting sub cycle P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}.F:{IsFlush}")]
        public static partial void StartingSubCycle(ILogger logger, int plot, int cycle, int subCycle, int observer, bool isFlush);

        [LoggerMessage(LogLevel.Information, "Updating actuator names because system type changed from {FromValue} to {ToValue}")]
        public static partial void UpdatingActuatorNames(ILogger logger, GrainGageType fromValue, GrainGageType toValue);

        [LoggerMessage(LogLevel.Information, "Attempting reconnection to CAN port")]
        public static partial void AttemptingReconnectionToCanPort(ILogger logger);

        [LoggerMessage(LogLevel.Information, "Reconnecting to {Port}")]
        public static partial void ReconnectingToPort(ILogger logger, string port);

        [LoggerMessage(LogLevel.Debug, "Recreating command processor and serial CAN port")]
        public static partial void RecreatingCommandProcessor(ILogger logger);

        /// <summary>
        /// This logs at Warning level, whereas the final reconnection failure logs at Error. Both
        /// attach the exception outside the message text.
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "First attempt at re-enabling CAN port failed")]
        public static partial void FirstReenableAttemptFailed(ILogger logger, Exception ex);

        [LoggerMessage(LogLevel.Warning, "FTDI port not available, falling back to scan all ports")]
        public static partial void FtdiPortNotAvailable(ILogger logger);

        [LoggerMessage(LogLevel.Debug, "Re-attempting CAN port reconnection")]
        public static partial void ReAttemptingCanPortReconnection(ILogger logger);

        [LoggerMessage(LogLevel.Information, "Re-created command processor. Validating firmware")]
        public static partial void RecreatedCommandProcessorValidatingFirmware(ILogger logger);

        [LoggerMessage(LogLevel.Information, "Successfully reconnected to CAN")]
        public static partial void SuccessfullyReconnectedToCan(ILogger logger);

        [LoggerMessage(LogLevel.Warning, "Reconnection attempt failed")]
        public static partial void ReconnectionAttemptFailed(ILogger logger);

        /// <summary>
        /// Error level with the exception attached. The message text itself gives no port or
        /// attempt details.
        /// </summary>
        [LoggerMessage(LogLevel.Error, "Failed to automatically reconnect")]
        public static partial void FailedToAutomaticallyReconnect(ILogger logger, Exception ex);

        [LoggerMessage(LogLevel.Error, "An error occurred while disposing an actuator module")]
        public static partial void ErrorDisposingActuatorModule(ILogger logger, Exception ex);
    }
}
