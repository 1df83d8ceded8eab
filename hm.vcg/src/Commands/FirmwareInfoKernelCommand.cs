/*
 * Reads a valve control gateway module's firmware version, either by SDO reads of each firmware
 * info sub-index or by one legacy build number request, and publishes it through the Version
 * device property. SDO replies are stored piece by piece in the pending fields and combined only
 * after RetrieveFirmwareVersion has awaited every read. Legacy replies are decoded at once by
 * ParseBuildNumber. ProcessReply sends non-CANopen frames through HandleLegacyCanData before the
 * base SDO handling, and _isLegacyVersionRequested decides which path completes the pending
 * command. Firmware update frames mark the module as in bootloader, and a later CANopen frame or
 * other legacy command clears that mark.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using Ct = System.Threading.CancellationToken;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
///     An SDO command to retrieve firmware info from a Valve Control gateway.
/// </summary>
public class FirmwareInfoKernelCommand : SDOCommand<IVCGModule, VCG.Sdo.FirmwareInfo>
{
    /// <summary>
    /// Set by RetrieveFirmwareVersionLegacy; while true, SDO replies no longer complete the
    /// command, so only ParseBuildNumber can.
    /// </summary>
    bool _isLegacyVersionRequested;
    /// <summary>
    /// Each pending field holds one sub-index value from its own SDO reply until
    /// RetrieveFirmwareVersion combines them.
    /// </summary>
    int _pendingBuildDate;
    int _pendingBuildTime;
    FirmwareReleaseType _pendingBuildType;
    int _pendingMajorVersion;
    int _pendingMinorVersion;
    int _pendingPatchVersion;

    /// <summary>
    ///     Constructor for the FirmwareInfoKernelCommand.
    /// </summary>
    /// <param name="module"> The module associated with the command. </param>
    /// <param name="address"> The address associated with the command. </param>
    /// <param name="loggerFactory"> A logger factory. </param>
    public FirmwareInfoKernelCommand(IVCGModule module, byte address, ILoggerFactory loggerFactory) : base(
        Sdo.FirmwareInfoIndex, VCG.GetKernelCommandKey(address, Sdo.FirmwareInfoIndex), module,
        loggerFactory)
    {
        // Replies and log lines for this command are tied to the module address given here.
        ReceiverNodeId = address;
        // Starts as an empty version with release type Unknown, which RetrieveFirmwareVersion
        // treats as not yet detected.
        Version = new DeviceProperty<FirmwareVersion>(nameof(Version),
            Resources.FirmwareInfoKernelCommand_FirmwareInfoKernelCommand_Version, null, false, null,
            null, null, null,
            new FirmwareVersion(new Version(), FirmwareReleaseType.Unknown));
    }

    /// <summary>
    /// A flag indicating if the device is in bootloader mode.
    /// </summary>
    public bool IsInBootLoader { get; private set; }

    /// <summary>
    ///     Indicates if the currently running firmware on a device is legacy.
    /// </summary>
    public bool IsLegacyVersion { get; private set; }

    /// <summary>
    ///     The property representing the currently running firmware version on a device.
    /// </summary>
    public DeviceProperty<FirmwareVersion> Version { get; set; }

    /// <summary>
    ///     Invalidates the version found if a legacy command is received indicated a different module is found.
    /// </summary>
    public void InvalidateVersion()
    {
        // Setting Unknown makes the next RetrieveFirmwareVersion call without forceRefresh read
        // the version again.
        Version.SetValue(new FirmwareVersion(new Version(), FirmwareReleaseType.Unknown));
    }

    /// <summary>
    /// Maps the legacy build type byte to a release type; Debug and NonRelease both become
    /// Development, ReleaseCandidate becomes Beta, and any other value gives null.
    /// </summary>
    private static FirmwareReleaseType? GetBuildType(BuildType buildType)
    {
        switch (buildType)
        {
            case BuildType.None:
                return FirmwareReleaseType.None;
            case BuildType.ReleaseToManufacturing:
                return FirmwareReleaseType.Release;
            case BuildType.Debug:
                return FirmwareReleaseType.Development;
            case BuildType.NonRelease:
                return FirmwareReleaseType.Development;
            case BuildType.AlphaTest:
                return FirmwareReleaseType.Alpha;
            case BuildType.BetaTest:
                return FirmwareReleaseType.Beta;
            case BuildType.ReleaseCandidate:
                return FirmwareReleaseType.Beta;
        }

        return null;
    }

    /// <inheritdoc cref="Command.ProcessReply(CanDataReceivedEventArgs)" />
    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Non-CANopen frames are legacy kernel replies and are decoded before the base class sees
        // the frame.
        var canData = args.Data;
        if (!canData.IsCanOpen)
            await HandleLegacyCanData(args).ConfigureAwait(false);

        // The bootloader mark stays only while the module keeps sending firmware update frames; a
        // CANopen frame or any other legacy command id shows it has left the bootloader.
        if (IsInBootLoader)
            if (canData.IsCanOpen ||
                ((canData.CommandId & ~0x80) != KernelCommandIds.UpdateFirmwareDT &&
                 (canData.CommandId & ~0x80) != KernelCommandIds.UpdateFirmwareCM))
                IsInBootLoader = false;

        // Runs after the legacy handling, so Version and IsInBootLoader are already updated when
        // the base reply handling runs.
        await base.ProcessReply(args).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override void Reset()
    {
        // Clears the bootloader mark and the detected version before the base reset, so a later
        // retrieval starts from Unknown.
        IsInBootLoader = false;
        InvalidateVersion();
        base.Reset();
    }

    /// <summary>
    /// Sends commands to retrieve the firmware version.
    /// </summary>
    /// <param name="forceRefresh"> A flag indicating if the refresh should be forced if a version has already been detected. </param>
    /// <returns> A task representing the send action. </returns>
    public async Task RetrieveFirmwareVersion(bool forceRefresh = false)
    {
        // Skips the bus traffic once a version is known, unless the caller forces a refresh.
        if (!forceRefresh && Version.Value.ReleaseType != FirmwareReleaseType.Unknown) return;

        Logger.LogDebug("Module: {0:X2} Retrieving firmware version", ReceiverNodeId);
        // Reads every FirmwareInfo sub-index in enum order and awaits each one before sending the
        // next.
        foreach (var value in Enum.GetValues<VCG.Sdo.FirmwareInfo>())
        {
            Logger.LogDebug("Loading - Module {0:X2} :: Command 0x{1:X2}", ReceiverNodeId, (byte)value);
            await Read((byte)value).ConfigureAwait(false);
        }

        // Each reply only records its part, so the version is put together once every part has
        // been read.
        await Version.SetValueAsync(new FirmwareVersion(new Version(_pendingMajorVersion, _pendingMinorVersion, _pendingPatchVersion), _pendingBuildType))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends comamnd to retreive the firmware version using the legacy commands.
    /// </summary>
    /// <returns> A task representing the send action. </returns>
    public Task RetrieveFirmwareVersionLegacy()
    {
        // Set before sending, so a reply that arrives quickly is already handled as a legacy
        // request.
        _isLegacyVersionRequested = true;
        Logger.LogDebug("Retrieving firmware version for module {0:X2} via legacy commands", ReceiverNodeId);
        // The reply comes back as a non-CANopen frame and is handled by HandleLegacyCanData and
        // ParseBuildNumber.
        return Send(false, 0, new CanData(KernelCommandIds.GetBuildNumber, 0xFF, 0,
            ReceiverNodeId));
    }

    /// <inheritdoc />
    protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        // Any SDO reply shows the module runs CANopen firmware and not the bootloader; the version
        // stays Unknown until RetrieveFirmwareVersion has every part.
        IsInBootLoader = false;
        InvalidateVersion();
        // The sub-index picks which pending field the four little-endian bytes of the reply fill;
        // a sub-index outside FirmwareInfo throws.
        switch ((VCG.Sdo.FirmwareInfo)args.Data.SubIndex)
        {
            case VCG.Sdo.FirmwareInfo.MajorVersion:
                _pendingMajorVersion =
                    EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);
                Logger.LogDebug("FirmwareMajorVersion SDO Recieved:{0}", _pendingMajorVersion);
                break;
            case VCG.Sdo.FirmwareInfo.MinorVersion:
                _pendingMinorVersion =
                    EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);
                Logger.LogDebug("FirmwareMinorVersion SDO Recieved:{0}", _pendingMinorVersion);
                break;
            case VCG.Sdo.FirmwareInfo.PatchVersion:
                _pendingPatchVersion =
                    EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);
                Logger.LogDebug("FirmwarePatchVersion SDO Recieved:{0}", _pendingPatchVersion);
                break;
            case VCG.Sdo.FirmwareInfo.BuildType:
                // The raw number is cast straight to FirmwareReleaseType, without the mapping that
                // legacy replies go through in GetBuildType.
                _pendingBuildType =
                    (FirmwareReleaseType)EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);
                Logger.LogDebug("FirmwareBuildTypeSDO Recieved:{0}", _pendingBuildType);
                break;
            case VCG.Sdo.FirmwareInfo.BuildDate:
                _pendingBuildDate = EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);
                Logger.LogDebug("FirmwareBuildDate SDO Recieved:{0}", _pendingBuildDate);
                break;
            case VCG.Sdo.FirmwareInfo.BuildTime:
                _pendingBuildTime = EndianAwareBitConverter.ToInt32(args.Data.Data, 0, Endianness.LittleEndian);
                Logger.LogDebug("FirmwareBuildTime SDO Recieved:{0}", _pendingBuildTime);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // For an SDO request each reply completes the pending read and marks the handler's frame
        // as consumed.
        if (IsPending && !_isLegacyVersionRequested)
        {
            IsLegacyVersion = false;
            args.Handled = true;
            return CompleteCommand();
        }

        // No command is pending, or a legacy request is active, so the reply only records its
        // value.
        return new ValueTask();
    }

    private async Task HandleLegacyCanData(CanDataReceivedEventArgs args)
    {
        var canData = args.Data;

        // Bit 0x80 of the command id is masked off, so ids with and without that bit reach the
        // same case.
        switch (canData.CommandId & ~0x80)
        {
            case KernelCommandIds.GetBuildNumber:
                await ParseBuildNumber(canData).ConfigureAwait(false);
                args.Handled = true;
                break;

            case KernelCommandIds.UpdateFirmwareDT:
            case KernelCommandIds.UpdateFirmwareCM:
                // Warns only on the change into bootloader mode, not on every repeated update
                // frame.
                if (!IsInBootLoader)
                    Logger.LogWarning("Module {0:X2} is in bootloader mode", ReceiverNodeId);

                IsInBootLoader = true;
                await Version
                    .SetValueAsync(new FirmwareVersion(new Version(), FirmwareReleaseType.Bootloader))
                    .ConfigureAwait(false);
                // A pending node reset cannot succeed while the module sits in its bootloader, so
                // that reset command is failed with an explanation.
                var command = Device.CommandRegistry.Get<ResetNodeCommand>();
                if (command?.IsPending == true)
                    await command
                        .FailCommand(
                            new DeviceCommandException(
                                Resources
                                    .FirmwareInfoKernelCommand_HandleLegacyCanData_Module_is_in_bootloader__Reload_firmware_to_module_))
                        .ConfigureAwait(false);
                break;
        }
    }

    private async ValueTask ParseBuildNumber(CanData canData)
    {
        var bytes = canData.Data;

        // The build day is the top five bits of byte 3.
        var buildDay = (bytes[3] & 0xF8) >> 3;
        // The month is the low three bits of byte 3 shifted up one, with the top bit of byte 4 as
        // its lowest bit; for example, low bits 010 and a set top bit give month 5.
        var buildMonth = (byte)((bytes[3] << 1 & ~0xF0) | (bytes[4] & 0x80) >> 7);
        // The low seven bits of byte 4 are the year offset from 2000.
        var buildYear = (bytes[4] & 0x7F) + 2000;

        var buildDate = new DateTime();
        // A year offset of zero or an impossible day or month leaves buildDate at its default; the
        // month range test runs before DaysInMonth, so that call never sees an invalid month.
        if (buildYear > 2000 && buildMonth is >= 1 and <= 12 && buildDay is >= 1 && buildDay <= DateTime.DaysInMonth(buildYear, buildMonth))
            try
            {
                buildDate = new DateTime(buildYear, buildMonth, buildDay);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Logger.LogError(ex, "Failed to parse build date");
            }
        else
            Logger.LogError("Failed to parse build date");

        // An unknown build type byte is only logged; the cast below still goes ahead, and
        // GetBuildType then yields null.
        if (!Enum.IsDefined(typeof(BuildType), (int)bytes[5]))
            Logger.LogError("Failed to determine build type from {0:X}", bytes[5]);

        // Bytes 1 and 2 are the major and minor version numbers.
        var buildVersion = new Version(bytes[1], bytes[2]);
        var buildType = (BuildType)Enum.ToObject(typeof(BuildType), bytes[5]);
        Logger.LogInformation("{0} build version: {1} type: {2} date: {3}", Device.DisplayName, buildVersion, buildType,
            buildDate);
        await Version
            .SetValueAsync(new FirmwareVersion(buildVersion, buildDate, GetBuildType(buildType)))
            .ConfigureAwait(false);
        IsLegacyVersion = true;
        // Completes the command only when the legacy path was requested; otherwise the version is
        // still updated, and IsLegacyVersion is set either way.
        if (_isLegacyVersionRequested && IsPending) await CompleteCommand().ConfigureAwait(false);
    }
}
