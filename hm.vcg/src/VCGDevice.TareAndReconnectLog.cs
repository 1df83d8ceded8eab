/*
 * Declares, inside VCGDevice, a private nested Log class of logging methods whose bodies the
 * Microsoft.Extensions.Logging source generator writes from each LoggerMessage attribute. Every
 * method takes the ILogger to write to, then values that fill the braces of the same name in its
 * message text. An Exception parameter is attached to the entry as its exception rather than
 * printed in the text. The messages cover saving settings, firmware and module checks, failed
 * commands, tare warnings, and the loss and return of the USB/CAN port.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Reactive;
using System.Threading.Channels;

using DotNext;
using DotNext.Threading;

using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;



using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

public abstract partial class VCGDevice : PlotCollector, IVCGDevice
{
    private static partial class Log
    {
        /// <summary>
        /// Warning level with only the logger as a parameter, so the entry is fixed text with no
        /// values.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Last save result was not set as success so these settings will not be persisted to disk")]
        public static partial void LastSaveResultNotSuccess(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Performing preliminary firmware validation to avoid un-needed module reset since the version already appears invalid")]
        public static partial void PerformingPreliminaryFirmwareValidation(ILogger logger);

        /// <summary>
        /// Written at Debug, so it shows only when the logger is configured at Debug or lower.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "ValidateModules:Sending Reset to DSP Module.")]
        public static partial void SendingResetToDspModule(ILogger logger);

        /// <summary>
        /// The message has no placeholder, so ex is not printed in the text; it is stored as the
        /// entry's exception.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "DSP reset failed")]
        public static partial void DspResetFailed(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Information, Message = "Detected gateway node state: {NodeState}")]
        public static partial void DetectedGatewayNodeState(ILogger logger, NodeState nodeState);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping firmware validation")]
        public static partial void SkippingFirmwareValidation(ILogger logger);

        /// <summary>
        /// command is a string, so the caller decides what text names the command.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Silently failing command {Command}")]
        public static partial void SilentlyFailingCommand(ILogger logger, string command);

        [LoggerMessage(Level = LogLevel.Error, Message = "Device is not enabled so error event will not be triggered for failed command {Command}")]
        public static partial void DeviceNotEnabledForFailedCommand(ILogger logger, string command);

        /// <summary>
        /// Logged at Error with no values, so the entry gives no detail about which command failed.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Decision was not made on command failure. Error occurred event may not be being handled")]
        public static partial void NoDecisionOnCommandFailure(ILogger logger);

        /// <summary>
        /// plotCounter is int? while plot is int, so the entry can record a missing counter next to
        /// the current plot number.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Ignoring {TareType} tare warning for plot counter {PlotCounter} because it does not match current plot {Plot}")]
        public static partial void IgnoringTareWarning(ILogger logger, TareType tareType, int? plotCounter, int plot);

        /// <summary>
        /// Takes the same TareType and double pair as the next two tare messages, but its text
        /// states that VCGDevice did not handle the warning.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Tare warning for {TareType} with tare value: {Value} Not handled by VCGdevice.")]
        public static partial void TareWarningNotHandled(ILogger logger, TareType tareType, double value);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Tare warning for {TareType} with tare value: {Value}")]
        public static partial void TareWarning(ILogger logger, TareType tareType, double value);

        /// <summary>
        /// Fixed Warning text with no tare type or value attached.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Level detects out of tare")]
        public static partial void LevelDetectsOutOfTare(ILogger logger);

        /// <summary>
        /// Debug level, so this repeat notice is hidden at the default Warning-and-above levels,
        /// unlike the first tare warning.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "{TareType} tare warning with value {Value} was raised previously")]
        public static partial void TareWarningRaisedPreviously(ILogger logger, TareType tareType, double value);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Detected a module in boot loader mode, delaying to ensure we detect all boot loader modules")]
        public static partial void DetectedModuleInBootLoaderMode(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Invalidating Communicating modules.")]
        public static partial void InvalidatingCommunicatingModules(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "FTDI port is present")]
        public static partial void FtdiPortPresent(ILogger logger);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Detected FTDI port {Port}")]
        public static partial void DetectedFtdiPort(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Waiting for '{Port}' to re-appear to reconnect")]
        public static partial void WaitingForPortToReappear(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to detect {Port}")]
        public static partial void FailedToDetectPort(ILogger logger, string port);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to detect Gateway heartbeat")]
        public static partial void FailedToDetectGatewayHeartbeat(ILogger logger);

        /// <summary>
        /// Takes only an exception. The exception is kept on the entry even though the text does
        /// not show it.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Reset command never completed")]
        public static partial void ResetCommandNeverCompleted(ILogger logger, Exception ex);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to receive heartbeat response after reset issued")]
        public static partial void FailedToReceiveHeartbeatAfterReset(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Gateway node state {NodeState} detected")]
        public static partial void GatewayNodeStateDetected(ILogger logger, NodeState nodeState);

        /// <summary>
        /// The template has two placeholders, filled by nodeState and lastHeartbeat; names match
        /// case-insensitively, so lastHeartbeat fills {LastHeartbeat}.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "VCG is not in the operational state ({NodeState} {LastHeartbeat})")]
        public static partial void VcgNotOperational(ILogger logger, NodeState nodeState, DateTime lastHeartbeat);

        /// <summary>
        /// Four values fill the template. senderType and sender are strings, so the caller turns
        /// the event source into text first.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Received a device change (removed: {DeviceRemoved} added: {DeviceAdded}) event from {SenderType} via {Sender}")]
        public static partial void ReceivedDeviceChange(ILogger logger, bool deviceRemoved, bool deviceAdded, string senderType, string sender);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Already attempting reconnect, but received another device removal event.")]
        public static partial void AlreadyAttemptingReconnect(ILogger logger);

        /// <summary>
        /// The attribute's arguments are split over several lines, but it works like the
        /// single-line attributes above.
        /// </summary>
        [LoggerMessage(
            Level = LogLevel.Error,
            Message = "The CAN port is no longer connected after a USB device was unplugged.")]
        public static partial void CanPortNoLongerConnected(ILogger logger);

        /// <summary>
        /// Debug level, so these ignored device-added events are hidden at Information and above.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Debug, Message = "Ignoring device added event because we are not currently awaiting reconnection")]
        public static partial void IgnoringDeviceAddedEvent(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "Attempting reconnection")]
        public static partial void AttemptingReconnection(ILogger logger);

        /// <summary>
        /// ex is attached as the entry's exception and message fills {Message}, so the text shows
        /// the caller's string, which may differ from ex.Message.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to reconnect. {Message}")]
        public static partial void FailedToReconnect(ILogger logger, Exception ex, string message);

        /// <summary>
        /// vcgDevice is a string, so the caller supplies the device text that fills {VcgDevice}.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "{VcgDevice} was not enabled after reconnect attempt. Forcing disconnection")]
        public static partial void NotEnabledAfterReconnect(ILogger logger, string vcgDevice);

        /// <summary>
        /// The parameter has a different name, but it is still picked up as the entry's exception
        /// because of its Exception type. The template has no placeholders.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Error, Message = "Firmware update required")]
        public static partial void LogFirmwareUpdateRequired(ILogger logger, Exception firmwareUpdateRequiredException);

        /// <summary>
        /// Warning level with the exception attached, so this failure is logged without being
        /// raised as an error.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Legacy broadcast detection failed")]
        public static partial void LegacyBroadcastDetectionFailed(ILogger logger, Exception ex);
    }
}
