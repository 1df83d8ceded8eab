/*
 * Reads the kernel diagnostic SDO object 0x3004 from one module node and exposes its sub-entries
 * as device properties. The constructor registers a debug-streaming setting, which is kept only
 * for the two DSP node addresses. It also registers properties for the diagnostic flags, crash
 * task and crash program counter. Each SDO reply is dispatched by its sub-index to the matching
 * property, warnings are logged while diagnostic flags are set, and the reply is marked handled
 * before the command completes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Sends an SDO read command to poll for diagnostic information.
/// </summary>
public class DiagnosticKernelCommand : SDOCommand<IVCGModule, VCG.Sdo.DiagnosticInfo>
{
    private const int KernelSdoIndex = 0x3004;

    public DiagnosticKernelCommand(IVCGModule module, byte address, ILoggerFactory loggerFactory)
        : base(KernelSdoIndex, VCG.GetKernelCommandKey(address, KernelSdoIndex), module, loggerFactory)
    {
        // The same address feeds both the command key and the receiver node.
        ReceiverNodeId = address;

        DebugStreamingEnable = this.RegisterSetting<bool>(
            VCG.Sdo.DiagnosticInfo.DiagnosticStreamingEnabled,
            module.ModuleName.Replace(" ", string.Empty) + nameof(DebugStreamingEnable),
            $"{module.DisplayName} {Resource.Debug_Streaming_Enabled_DisplayName}",
            Resources.DiagnosticKernelCommand_DiagnosticKernelCommand_Enables_VCG_Debug_Streaming_Messages_for_the_ + module.DisplayName,
            VCGPropertyGroups.SystemSettings,
            null,
            true,
            null,
            new YesNoBooleanFormatter(),
            null,
            false);
        DebugStreamingEnable.SortOrder = 255;

        // Only the two DSP addresses keep the setting. For any other address it is disabled and,
        // when the module is a ComponentContainer, unregistered again.
        switch (address)
        {
            case VCG.DspNodeId:
            case VCG.Dsp2NodeId:
                break;
            default:
                DebugStreamingEnable.IsEnabled = false;
                (module as ComponentContainer)?.UnregisterSetting(DebugStreamingEnable);
                break;
        }

        DiagnosticFlags = this.RegisterProperty(
            VCG.Sdo.DiagnosticInfo.DiagnosticFlags,
            nameof(DiagnosticFlags),
            defaultValue: DiagnosticFlag.None);

        CrashTask = this.RegisterProperty(
            VCG.Sdo.DiagnosticInfo.CrashTask,
            nameof(CrashTask),
            defaultValue: 0);

        CrashProgramCounter = this.RegisterProperty(
            VCG.Sdo.DiagnosticInfo.CrashProgramCounter,
            nameof(CrashProgramCounter),
            defaultValue: 0);
    }

    public DeviceSetting<bool> DebugStreamingEnable { get; }

    public DeviceProperty<DiagnosticFlag> DiagnosticFlags { get; }

    public DeviceProperty<int> CrashTask { get; }

    public DeviceProperty<int> CrashProgramCounter { get; }

    protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        switch ((VCG.Sdo.DiagnosticInfo) args.Data.SubIndex)
        {
            case VCG.Sdo.DiagnosticInfo.CrashTask:
                {
                    // Only byte 0 is read, so the stored value lies in 0–255.
                    byte crashTask = args.Data.Data[0];
                    await CrashTask.TrySetValueAsync(crashTask);
                    
                    // The check uses whatever flags value is current. A crash task that arrives
                    // before the flags sub-index has been read sees the default None and logs
                    // nothing.
                    if (crashTask > 0 && DiagnosticFlags.Value != DiagnosticFlag.None)
                    {
                        Logger.LogWarning("Crash task ID: {Id}", crashTask);
                    }
                    break;
                }
            case VCG.Sdo.DiagnosticInfo.CrashProgramCounter:
                {
                    byte crashCounter = args.Data.Data[0];
                    await CrashProgramCounter.TrySetValueAsync(crashCounter);
                    if (crashCounter > 0 && DiagnosticFlags.Value != DiagnosticFlag.None)
                    {
                        Logger.LogWarning("Crash counter: {Counter}", crashCounter);
                    }
                    break;
                }
            case VCG.Sdo.DiagnosticInfo.DiagnosticStreamingEnabled:
                // The first four bytes are read as a little-endian 32-bit integer; any nonzero
                // value means enabled.
                await DebugStreamingEnable.TrySetValueAsync(EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian) != 0, true);
                break;
            case VCG.Sdo.DiagnosticInfo.DiagnosticFlags:
                // Only byte 0 is cast, so 1 maps to UnexpectedResetOccurred and 0 to None.
                await DiagnosticFlags.TrySetValueAsync((DiagnosticFlag) args.Data.Data[0]);
                if (DiagnosticFlags.Value != DiagnosticFlag.None)
                {
                    Logger.LogWarning("Current diagnostic flags: {Flags}", DiagnosticFlags);
                }
                break;
            default:
                // Unknown sub-indexes are logged but still go on to be marked handled and to
                // complete the command.
                Logger.LogError("Unknown Kernel Diagnostic Info sub index: {SubIndex}", args.Data.SubIndex);
                break;
        }

        // Every reply, whatever its sub-index, is marked handled before the command is completed.
        args.Handled = true;

        await CompleteCommand();
    }

    /// <summary>
    /// Flag values are bits so they can combine; the reply byte is cast straight onto them.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantNameQualifier")]
    [Flags]
    public enum DiagnosticFlag
    {
        None = 0,
                
        UnexpectedResetOccurred = 1
    }
}
