/*
 * Declares the logging side of VCGDevice as a nested private static partial class, so only
 * VCGDevice code can call it. Every method carries a LoggerMessage attribute, and the
 * Microsoft.Extensions.Logging source generator writes each body. Each method fixes one level and
 * one message template. Callers pass an ILogger plus the values that fill the placeholders. The
 * generated code checks whether the logger has that level enabled before it formats anything, so a
 * filtered-out level costs only that check. The messages cover reset, reconnection, CAN errors,
 * settings persistence, data waiting, cycle progress, module and firmware checks, and tare
 * warnings.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using DotNext;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.CAN;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Logging;
using ELBELIA.Devices.Ports;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceModules;
using ELBELIA.Devices.VCG.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

/// <summary>
///     Represents an ELBELIA VCGDevice
/// </summary>
public abstract partial class VCGDevice : PlotCollector, IVCGDevice
{
    /// <summary>
    ///     Logging
    /// </summary>
    private static partial class Log
    {
        /// <summary>
        /// The template has no placeholders, so the generated body only checks the Information
        /// level and then writes the fixed text.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Sending factory reset command")]
        public static partial void SendingFactoryReset(ILogger logger);

        /// <summary>
        /// Placeholders bind to parameters by name, ignoring case, not by position. DataSource,
        /// Range and Row match dataSource, range and row. If a parameter is renamed without
        /// renaming its placeholder, the generator reports a diagnostic at build time.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Retrieving plot {DataSource} data for {Range},{Row}")]
        public static partial void RetrievingPlotData(ILogger logger, string dataSource, int range, int row);

        /// <summary>
        /// This has the same shape as RetrievingPlotData, also at Debug. When Debug is filtered
        /// out, the generated level check returns before the three values are formatted.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Retrieving cycle {DataSource} data for {Range},{Row}")]
        public static partial void RetrievingCycleData(ILogger logger, string dataSource, int range, int row);

        /// <summary>
        /// Information pairs with the Warning below. Which one is called depends on whether the
        /// device was awaiting a reconnection when the event arrived.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Reconnecting after receiving serial reconnect")]
        public static partial void ReconnectingAfterSerialReconnect(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Device was not awaiting a reconnection when the reconnect event occurred")]
        public static partial void DeviceNotAwaitingReconnection(ILogger logger);

        /// <summary>
        /// CanFrame and CanError are passed as objects. The default message formatter renders them
        /// through ToString in the text, while a structured provider receives the values
        /// themselves.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Received CAN Error '{Message}' {Frame}: {Error}")]
        public static partial void ReceivedCanError(ILogger logger, string message, CanFrame frame, CanError error);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Command processor disabled after CAN error received")]
        public static partial void CommandProcessorDisabledAfterCanError(ILogger logger);

        /// <summary>
        /// The generator treats an Exception parameter as the entry's exception, not as a template
        /// value. That is why this template has no placeholder for ex, yet the exception still
        /// reaches the provider.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "An unknown error occurred")]
        public static partial void LogException(ILogger logger, Exception ex);

        /// <summary>
        /// The caller supplies Message. The Warning level marks a repeated disconnection notice,
        /// not a new failure.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Disconnection event has already been raised previously: {Message}")]
        public static partial void DisconnectionEventAlreadyRaised(ILogger logger, string message);

        [LoggerMessage(Level = LogLevel.Information, Message = "Entering glean mode")]
        public static partial void EnteringGleanMode(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Exiting glean mode")]
        public static partial void ExitingGleanMode(ILogger logger);

        /// <summary>
        /// VcgErrors is an enum, so its ToString output appears in the text, usually the member
        /// name.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "{Error} is already pending a response")]
        public static partial void ErrorAlreadyPending(ILogger logger, VcgErrors error);

        /// <summary>
        /// The Debug counterpart of ErrorAlreadyPending. It records each VCG error as it is
        /// handled.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Handling VCG error: {Error}")]
        public static partial void HandlingVcgError(ILogger logger, VcgErrors error);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Unconfigured GrainGage type was not handled")]
        public static partial void UnconfiguredGrainGageTypeNotHandled(ILogger logger);

        /// <summary>
        /// The X2 after the colon formats the int as uppercase hexadecimal at least two digits
        /// wide. Address 10 prints "0A" and 300 prints "12C", because X2 sets a minimum width, not
        /// a maximum.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Actuator module {Address:X2} is missing")]
        public static partial void ActuatorModuleMissing(ILogger logger, int address);

        /// <summary>
        /// Uses the same X2 hex format as ActuatorModuleMissing, so both messages show a given
        /// address the same way.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to detect presence of actuator module with address {Address:X2}")]
        public static partial void FailedToDetectActuatorModule(ILogger logger, int address);

        [LoggerMessage(Level = LogLevel.Information, Message = "Ignoring missing actuator modules")]
        public static partial void IgnoringMissingActuatorModules(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Loading settings from temporary shadow settings file")]
        public static partial void LoadingSettingsFromTemporaryShadowFile(ILogger logger);

        /// <summary>
        /// The template is only {Message}, so the whole text comes from the caller. The Error level
        /// is what marks it as a settings failure.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "{Message}")]
        public static partial void SettingsFileNotFound(ILogger logger, string message);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Loading settings from file {Path}")]
        public static partial void LoadingSettingsFromFile(ILogger logger, string path);

        /// <summary>
        /// The \n in the template is a real newline, so the previous settings text starts on its
        /// own line under the warning.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Previous shadow file may have had some invalid settings:\n{Previous}")]
        public static partial void PreviousShadowFileInvalidSettings(ILogger logger, string previous);

        /// <summary>
        /// Both vcgDevice and the GrainGageDataType enum are rendered through ToString. The counter
        /// is printed in decimal.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} expected {GrainGageDataType} counter was {Counter}.")]
        public static partial void ExpectedCounterInvalid(ILogger logger, string vcgDevice, GrainGageDataType grainGageDataType, int counter);

        /// <summary>
        /// Counter prints in decimal and SyncValue in X2 hex, joined by a dot. A counter of 7 with
        /// sync value 255 prints "7.FF".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Waiting for {GrainGageDataType} data for {Counter}.{SyncValue:X2}")]
        public static partial void WaitingForGrainGageData(ILogger logger, GrainGageDataType grainGageDataType, int counter, int syncValue);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Observer {Observer} does not match firmware status.")]
        public static partial void ObserverDoesNotMatchFirmwareStatus(ILogger logger, int observer);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Received last required {GrainGageDataType} {Counter} data: {Data}")]
        public static partial void ReceivedLastRequiredData(ILogger logger, GrainGageDataType grainGageDataType, int counter, string data);

        /// <summary>
        /// Elapsed is a double in milliseconds here. Counter 3, sync 26 and elapsed 12.5 print "for
        /// 3.1A after 12.5 ms".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Received {GrainGageDataType} data for {Counter}.{SyncValue:X2} after {Elapsed} ms")]
        public static partial void ReceivedGrainGageData(ILogger logger, GrainGageDataType grainGageDataType, int counter, int syncValue, double elapsed);

        /// <summary>
        /// This shares the counter.sync hex label with the other waiting messages, so the entries
        /// can be matched by that label.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Didn't wait very long for {GrainGageDataType} data for {Counter}.{SyncValue:X2}. Are you sure the await data is being performed at the correct time")]
        public static partial void DidNotWaitLongForData(ILogger logger, GrainGageDataType grainGageDataType, int counter, int syncValue);

        /// <summary>
        /// This template separates counter and sync value with a colon, not a dot. Counter 7 with
        /// sync 255 prints "7:FF".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Still waiting for {DataName} for {GrainGageDataType} for {Counter}:{SyncValue:X2}")]
        public static partial void StillWaitingForData(ILogger logger, string dataName, GrainGageDataType grainGageDataType, int counter, int syncValue);

        /// <summary>
        /// Elapsed is a long here but a double in ReceivedGrainGageData. missingData arrives as an
        /// already formatted string.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Not all the {GrainGageDataType} data handlers ({MissingData}) have received data for counter value {Counter} after {Elapsed} ms")]
        public static partial void NotAllDataHandlersReceived(ILogger logger, GrainGageDataType grainGageDataType, string missingData, int counter, long elapsed);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Retry await {GrainGageDataType} data received")]
        public static partial void RetryAwaitDataReceived(ILogger logger, GrainGageDataType grainGageDataType);

        /// <summary>
        /// The parameter order differs from the placeholder order. Binding by name puts elapsed
        /// first in the text even though grainGageDataType is passed after it.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Took {Elapsed} ms to await {GrainGageDataType} {Counter} data, CurrentCycleCounter {Cycle}")]
        public static partial void TookTimeToAwaitData(ILogger logger, long elapsed, GrainGageDataType grainGageDataType, int counter, int cycle);

        /// <summary>
        /// remainingUnrequired is formatted by the caller before the call. This method only embeds
        /// it.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "There is still outstanding {GrainGageDataType} data: {RemainingUnrequired}")]
        public static partial void OutstandingDataRemaining(ILogger logger, GrainGageDataType grainGageDataType, string remainingUnrequired);

        [LoggerMessage(Level = LogLevel.Information, Message = "Settings are being saved in a disconnected state to a shadow file")]
        public static partial void SettingsSavedToShadowFile(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Persisting settings to disk at {Path}")]
        public static partial void PersistingSettingsToDisk(ILogger logger, string path);

        /// <summary>
        /// The \n starts the changes text on the line after "Settings DIFF:".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Settings DIFF:\n{Changes}")]
        public static partial void SettingsDiff(ILogger logger, string changes);

        /// <summary>
        /// exception is the entry's exception, not a template value, so the text stays fixed while
        /// the provider receives the stack details.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "An error occurred while saving settings")]
        public static partial void ErrorPersistingSettings(ILogger logger, Exception exception);

        /// <summary>
        /// Both captions are plain strings: the error already pending and the one raised on top of
        /// it.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Error message {PendingCaption} is already pending when {Caption} was also raised")]
        public static partial void ErrorMessageAlreadyPending(ILogger logger, string pendingCaption, string caption);

        /// <summary>
        /// ModuleStatus is printed through ToString, next to the module name the caller supplies.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "{Module} module status is: {Status}")]
        public static partial void ModuleStatusChanged(ILogger logger, string module, ModuleStatus status);

        [LoggerMessage(Level = LogLevel.Information, Message = "Module '{Module}' has connected")]
        public static partial void ModuleConnected(ILogger logger, string module);

        [LoggerMessage(Level = LogLevel.Information, Message = "Detected {Module} with status {Status}")]
        public static partial void DetectedModuleWithStatus(ILogger logger, string module, ModuleStatus status);

        /// <summary>
        /// A Warning, unlike DetectedModuleWithStatus at Information. It marks an actuator module
        /// that appears after enabling.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Detected actuator module {Module} after the GrainGage was enabled")]
        public static partial void DetectedActuatorModuleAfterEnabled(ILogger logger, string module);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Command processor existed previously when device was enabled")]
        public static partial void CommandProcessorExistedPreviously(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Disabling {VcgDevice} {Device}")]
        public static partial void DisablingDevice(ILogger logger, string vcgDevice, string device);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping module validation")]
        public static partial void SkippingModuleValidation(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "An unknown warning occurred")]
        public static partial void LogWarningException(ILogger logger, Exception exception);

        [LoggerMessage(Level = LogLevel.Warning, Message = "There are pending user errors awaiting response")]
        public static partial void PendingUserErrorsAwaitingResponse(ILogger logger);

        /// <summary>
        /// Error level, unlike PendingUserErrorsAwaitingResponse at Warning. It marks the point
        /// where waiting for the user gave up.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Timeout awaiting pending user response to initialization errors")]
        public static partial void TimeoutAwaitingUserResponse(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "{Count} VCG errors are being ignored")]
        public static partial void VcgErrorsBeingIgnored(ILogger logger, int count);

        [LoggerMessage(Level = LogLevel.Debug, Message = "No errors to handle.")]
        public static partial void NoErrorsToHandle(ILogger logger);

        /// <summary>
        /// Only the first error is part of the text. Count gives the total, so the rest are not
        /// listed here.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "{Count} errors detected after initialization. First: {Error}")]
        public static partial void ErrorsDetectedAfterInitialization(ILogger logger, int count, VcgErrors error);

        /// <summary>
        /// GrainGageType prints through ToString and is followed by the literal text " H2".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Running initialization script for {GrainGageType} H2")]
        public static partial void RunningInitializationScript(ILogger logger, GrainGageType grainGageType);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Completed initialiation via script")]
        public static partial void CompletedInitializationViaScript(ILogger logger);

        /// <summary>
        /// Information level. Falling back to command initialization is logged as an expected path,
        /// not a failure.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "No initialization script found.  Fallback to VCG command initialization")]
        public static partial void NoInitializationScriptFound(ILogger logger);

        /// <summary>
        /// Fromvalue matches fromvalue ignoring case. The object parameters box value types. The
        /// default formatter prints a null as "(null)".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "{Property} changed from {Fromvalue} to {ToValue} while loading temporary settings, but is not a registered setting")]
        public static partial void PropertyChangedNotRegisteredSetting(ILogger logger, string property, object fromvalue, object toValue);

        [LoggerMessage(Level = LogLevel.Information, Message = "Found {Count} shadow settings that conflict with current GrainGage settings")]
        public static partial void FoundShadowSettingsConflict(ILogger logger, int count);

        /// <summary>
        /// Prints a compact position label. Plot 2, cycle 5, sub cycle 1, observer 0 and isFlush
        /// false print "P2.C5.S1.O0.F:False".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Completing cycle P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}.F:{IsFlush}")]
        public static partial void CompletingCycle(ILogger logger, int plot, int cycle, int subCycle, int observer, bool isFlush);

        /// <summary>
        /// S0 is literal text, and no colon follows F. Plot 2, cycle 5, observer 1 and isFlush true
        /// print "P2.C5.S0.O1.FTrue".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Starting cycle P{Plot}.C{Cycle}.S0.O{Observer}.F{IsFlush}")]
        public static partial void StartingCycle(ILogger logger, int plot, int cycle, int observer, bool isFlush);

        /// <summary>
        /// The label has no flush flag. It shows where the plot stood at the moment it completed.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Completed plot P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}")]
        public static partial void CompletedPlot(ILogger logger, int plot, int cycle, int subCycle, int observer);

        /// <summary>
        /// C0 and S0 are literal, so only plot and observer vary. Plot 4, observer 0 prints
        /// "P4.C0.S0.O0".
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Starting plot P{Plot}.C0.S0.O{Observer}")]
        public static partial void StartingPlot(ILogger logger, int plot, int observer);

        /// <summary>
        /// Same label as CompletingCycle, at Debug, so each sub cycle step only appears when Debug
        /// is enabled.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Completed sub cycle P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}.F:{IsFlush}")]
        public static partial void CompletedSubCycle(ILogger logger, int plot, int cycle, int subCycle, int observer, bool isFlush);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Starting sub cycle P{Plot}.C{Cycle}.S{SubCycle}.O{Observer}.F:{IsFlush}")]
        public static partial void StartingSubCycle(ILogger logger, int plot, int cycle, int subCycle, int observer, bool isFlush);

        /// <summary>
        /// Both GrainGageType values print through ToString, so the old and new system types show
        /// side by side.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Updating actuator names because system type changed from {FromValue} to {ToValue}")]
        public static partial void UpdatingActuatorNames(ILogger logger, GrainGageType fromValue, GrainGageType toValue);

        [LoggerMessage(Level = LogLevel.Information, Message = "Attempting reconnection to CAN port")]
        public static partial void AttemptingReconnectionToCanPort(ILogger logger);

        /// <summary>
        /// port is the caller's port name string, written as given.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Reconnecting to {Port}")]
        public static partial void ReconnectingToPort(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Recreating command processor and serial CAN port")]
        public static partial void RecreatingCommandProcessor(ILogger logger);

        /// <summary>
        /// Warning, not Error. The message names only the first attempt, and later outcomes use
        /// their own messages.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "First attempt at re-enabling CAN port failed")]
        public static partial void FirstReenableAttemptFailed(ILogger logger);

        /// <summary>
        /// Warning level. It records that the search widens to all ports.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "FTDI port not available, falling back to scan all ports")]
        public static partial void FtdiPortNotAvailable(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Re-attempting CAN port reconnection")]
        public static partial void ReAttemptingCanPortReconnection(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Re-created command processor. Validating firmware")]
        public static partial void RecreatedCommandProcessorValidatingFirmware(ILogger logger);

        /// <summary>
        /// The success entry at Information. Its failure counterparts are ReconnectionAttemptFailed
        /// at Warning and FailedToAutomaticallyReconnect at Error.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Successfully reconnected to CAN")]
        public static partial void SuccessfullyReconnectedToCan(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Reconnection attempt failed")]
        public static partial void ReconnectionAttemptFailed(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to automatically reconnect")]
        public static partial void FailedToAutomaticallyReconnect(ILogger logger);

        /// <summary>
        /// The text is fixed and there is no Exception parameter, so no exception details travel
        /// with this entry.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "An error occurred while disposing an actuator module")]
        public static partial void ErrorDisposingActuatorModule(ILogger logger);

        /// <summary>
        /// Warning level. The text itself states the rule: settings are not persisted unless the
        /// last save result was success.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Last save result was not set as success so these settings will not be persisted to disk")]
        public static partial void LastSaveResultNotSuccess(ILogger logger);

        /// <summary>
        /// Debug level. It records why firmware is checked before the DSP reset that
        /// SendingResetToDspModule reports.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Performing preliminary firmware validation to avoid un-needed module reset since the version already appears invalid")]
        public static partial void PerformingPreliminaryFirmwareValidation(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "ValidateModules:Sending Reset to DSP Module.")]
        public static partial void SendingResetToDspModule(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "DSP reset failed")]
        public static partial void DspResetFailed(ILogger logger);

        /// <summary>
        /// NodeState prints through ToString. GatewayNodeStateDetected reports the same kind of
        /// value at the same level.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Detected gateway node state: {NodeState}")]
        public static partial void DetectedGatewayNodeState(ILogger logger, NodeState nodeState);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping firmware validation")]
        public static partial void SkippingFirmwareValidation(ILogger logger);

        /// <summary>
        /// command is a preformatted string. Warning level records a failure that raises no error
        /// event.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Silently failing command {Command}")]
        public static partial void SilentlyFailingCommand(ILogger logger, string command);

        /// <summary>
        /// Error level for a failed command whose error event is not raised because the device is
        /// not enabled.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Device is not enabled so error event will not be triggered for failed command {Command}")]
        public static partial void DeviceNotEnabledForFailedCommand(ILogger logger, string command);

        [LoggerMessage(Level = LogLevel.Error, Message = "Decision was not made on command failure. Error occurred event may not be being handled")]
        public static partial void NoDecisionOnCommandFailure(ILogger logger);

        /// <summary>
        /// plotCounter is int?, so a null counter prints "(null)", while plot is always a plain
        /// int.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Ignoring {TareType} tare warning for plot counter {PlotCounter} because it does not match current plot {Plot}")]
        public static partial void IgnoringTareWarning(ILogger logger, TareType tareType, int? plotCounter, int plot);

        /// <summary>
        /// value is a double printed with default formatting. This text differs from TareWarning
        /// only by the trailing "Not handled" sentence.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Tare warning for {TareType} with tare value: {Value} Not handled by VCGdevice.")]
        public static partial void TareWarningNotHandled(ILogger logger, TareType tareType, double value);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Tare warning for {TareType} with tare value: {Value}")]
        public static partial void TareWarning(ILogger logger, TareType tareType, double value);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Level detects out of tare")]
        public static partial void LevelDetectsOutOfTare(ILogger logger);

        /// <summary>
        /// The Debug counterpart of TareWarning. It is used when the same tare type and value were
        /// already raised.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "{TareType} tare warning with value {Value} was raised previously")]
        public static partial void TareWarningRaisedPreviously(ILogger logger, TareType tareType, double value);

        /// <summary>
        /// Warning level. It explains a deliberate delay, so a pause in the log after this entry is
        /// expected.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Detected a module in boot loader mode, delaying to ensure we detect all boot loader modules")]
        public static partial void DetectedModuleInBootLoaderMode(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Invalidating Communicating modules.")]
        public static partial void InvalidatingCommunicatingModules(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "FTDI port is present")]
        public static partial void FtdiPortPresent(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Detected FTDI port {Port}")]
        public static partial void DetectedFtdiPort(ILogger logger, string port);

        /// <summary>
        /// The port name sits inside quotes, so leading or trailing spaces in the name stay
        /// visible.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Waiting for '{Port}' to re-appear to reconnect")]
        public static partial void WaitingForPortToReappear(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to detect {Port}")]
        public static partial void FailedToDetectPort(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to detect Gateway heartbeat")]
        public static partial void FailedToDetectGatewayHeartbeat(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Reset command never completed")]
        public static partial void ResetCommandNeverCompleted(ILogger logger);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to receive heartbeat response after reset issued")]
        public static partial void FailedToReceiveHeartbeatAfterReset(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Gateway node state {NodeState} detected")]
        public static partial void GatewayNodeStateDetected(ILogger logger, NodeState nodeState);

        /// <summary>
        /// lastHeartbeat is a DateTime rendered through its ToString, placed in parentheses
        /// together with the node state.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "VCG is not in the operational state ({NodeState} {LastHeartbeat})")]
        public static partial void VcgNotOperational(ILogger logger, NodeState nodeState, DateTime lastHeartbeat);

        /// <summary>
        /// senderType and sender are strings the caller has already converted. The two bools print
        /// as True or False.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Received a device change (removed: {DeviceRemoved} added: {DeviceAdded}) event from {SenderType} via {Sender}")]
        public static partial void ReceivedDeviceChange(ILogger logger, bool deviceRemoved, bool deviceAdded, string senderType, string sender);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Already attempting reconnect, but received another device removal event.")]
        public static partial void AlreadyAttemptingReconnect(ILogger logger);

        [LoggerMessage(Level = LogLevel.Error, Message = "The CAN port is no longer connected after a USB device was unplugged.")]
        public static partial void CanPortNoLongerConnected(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Ignoring device added event because we are not currently awaiting reconnection")]
        public static partial void IgnoringDeviceAddedEvent(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Attempting reconnection")]
        public static partial void AttemptingReconnection(ILogger logger);

        /// <summary>
        /// The caller's message is appended after the fixed "Failed to reconnect." prefix.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to reconnect. {Message}")]
        public static partial void FailedToReconnect(ILogger logger, string message);

        /// <summary>
        /// vcgDevice is a string, so the caller decides how the device is named in this Error
        /// entry.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} was not enabled after reconnect attempt. Forcing disconnection")]
        public static partial void NotEnabledAfterReconnect(ILogger logger, string vcgDevice);

        [LoggerMessage(Level = LogLevel.Error, Message = "Firmware update required")]
        public static partial void LogFirmwareUpdateRequired(ILogger logger);

        /// <summary>
        /// Warning level with fixed text. The entry has no placeholders and carries no exception.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Legacy broadcast detection failed")]
        public static partial void LegacyBroadcastDetectionFailed(ILogger logger);
    }
}
