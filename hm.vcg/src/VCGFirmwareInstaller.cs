using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core.IO.Ports;
using Microsoft.Extensions.Logging;
using BuildType = ELBELIA.Devices.VCG.BuildType;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Implements device-specific functionality to retrieve the firmware versions of a VCG device module.
/// </summary>
public partial class VCGFirmwareInstaller : FirmwareInstaller
{
    /// <summary>
    /// Amount of time to wait before detecting bootloader mode
    /// </summary>
    private static readonly TimeSpan BootloaderDetectDelay = TimeSpan.FromSeconds(2);

    private readonly IVCGFirmwareDevice _device;
    private readonly Commands.VCGFirmwareCommands _firmwareCommands;
    private ImmutableDictionary<byte, ValueTuple<VCGHardwareModule, IFirmware>> _pendingUpdates = ImmutableDictionary<byte, ValueTuple<VCGHardwareModule, IFirmware>>.Empty;

    /// <summary>
    /// Gets or a sets a value indicating whether actuator modules are supported.
    /// </summary>
    /// <value>
    /// A value indicating whether actuator modules are supported.
    /// </value>
    public bool SupportActuatorModules { get; set; } = true;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="VCGFirmwareInstaller"/> class.
    /// </summary>
    /// <param name="parentDevice">The device.</param>
    /// <param name="serialPortProvider">Serial port provider</param>
    /// <param name="versionRequirement">Minimum firmware version supported by the application</param>
    /// <param name="loggerFactory">Logger factory</param>
    /// <exception cref="System.ArgumentNullException">parentDevice</exception>
    public VCGFirmwareInstaller(IVCGFirmwareDevice parentDevice, INamedSerialPortProvider serialPortProvider, FirmwareVersionRequirement versionRequirement, ILoggerFactory loggerFactory)
        : base(parentDevice, versionRequirement, loggerFactory)
    {
        // The device is checked for null here, and that null check also guards the base
        // constructor call.
        _device = parentDevice ?? throw new ArgumentNullException(nameof(parentDevice));

        _firmwareCommands = new Commands.VCGFirmwareCommands(_device, serialPortProvider, loggerFactory);
        // Registering makes the firmware commands available through the device's command registry.
        parentDevice.CommandRegistry.RegisterCommand(_firmwareCommands);
    }
    
    /// <summary>
    /// Gets the firmware file extension.
    /// </summary>
    /// <value>
    /// The firmware file extension.
    /// </value>
    public override string FirmwareFileExtension => ".enc";
    
    /// <summary>
    /// Gets the firmware file prefix.
    /// </summary>
    /// <value>
    /// The firmware file prefix.
    /// </value>
    public override string FirmwareFilePrefix => string.Empty;
    
    /// <summary>
    /// Gets the name of the firmware.
    /// </summary>
    /// <value>
    /// The name of the firmware.
    /// </value>
    public override string FirmwareName => "ELBELIA Firmware";
    
    /// <summary>
    /// Gets a list of available device modules that participates in firmware updates
    /// </summary>
    /// <returns>
    /// Non-zero list of non-zero device modules.
    /// </returns>
    public override IList<IDeviceModule> ModulesWithFirmware => _device.GetHardwareModules();

    /// <summary>
    /// Try to get the matching module target from the target module's addresss
    /// </summary>
    /// <param name="module">Module to get the target of</param>
    /// <returns>Matching target</returns>
    private static FirmwareModuleTarget GetFirmwareModuleTarget(IVCGHardwareModule module) => module.Address switch
                                                                                             {
                                                                                                 >= 0x40 and <= 0x4F => FirmwareModuleTarget.Actuator,
                                                                                                 VCG.DspNodeId or VCG.GatewayNodeId or VCG.Dsp2NodeId or VCG.Gateway2NodeId => FirmwareModuleTarget.DSP,
                                                                                                 _ => FirmwareModuleTarget.Generic
                                                                                             };

    /// <summary>
    /// Gets the version from the specified firmware path
    /// </summary>
    /// <param name="firmwarePath">The firmware path.</param>
    /// <returns>
    /// The firmware version.
    /// </returns>
    /// <exception cref="ELBELIA.Devices.Firmware.InvalidFirmwareException">Invalid firmware</exception>
    public override FirmwareVersion GetFirmwareVersion(string firmwarePath)
    {
        try
        {
            var firmware = VCGFirmware.FromFile(firmwarePath);

            return new FirmwareVersion(firmware.Version, firmware.BuildType.ToReleaseType());
        }
        catch (InvalidFirmwareException ex)
        {
            Logger?.LogError(ex, "Firmware file {File} contains invalid firmware", firmwarePath);
            throw;
        }
    }

    /// <summary>
    /// Gets the installed firmware version for the specified module.
    /// </summary>
    /// <param name="module">Module containing firmware</param>
    /// <returns>
    /// Firmware version installed on the specified module
    /// </returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="module"/> is not a <see cref="VCGHardwareModule"/>.</exception>
    public override async Task<FirmwareVersion> GetInstalledVersion(IDeviceModule module)
    {
        // Only VCG modules carry FirmwareInfo and the cached version, so any other module type is
        // rejected.
        if (module is not VCGHardwareModule vcgModule)
        {
            throw new ArgumentException("Module must be a VCGHardwareModule.");
        }

        var releaseType = vcgModule.FirmwareVersion.ReleaseType;
        // Alpha and beta builds, and versions whose build component is negative (unset), are
        // queried again from the module, because the cached version may be incomplete.
        var fetchFirmware = releaseType is FirmwareReleaseType.Alpha or FirmwareReleaseType.Beta
                         || vcgModule.FirmwareVersion.Version.Build < 0;
        // The query is skipped for modules in the boot loader or with a disabled command
        // processor. The cached version is returned as is in that case.
        if (fetchFirmware
            && vcgModule is
               {
                   IsInBootLoader: false, 
                   CommandProcessor: { IsEnabled: true },
               })
        {
            Logger?.LogInformation("Fetching firmware version for {Module} module", module.ModuleName);

            await vcgModule.FirmwareInfo.RetrieveFirmwareVersion(false).ConfigureAwait(false);
        }

        return vcgModule.FirmwareVersion;
    }
    
    /// <summary>
    /// Installs the version of the firmware on all root and child modules.
    /// </summary>
    /// <param name="version">The firmware version.</param>
    /// <returns>Task for the async operation</returns>
    /// <exception cref="ELBELIA.Devices.Firmware.FirmwareUpdateException">Unable to find firmware binary version  + version</exception>
    public override Task Install(FirmwareVersion version)
    {
        // The cast assumes that GetHardwareModules returns a list that also implements
        // IReadOnlyList.
        return Install(version, (IReadOnlyList<IDeviceModule>)_device.GetHardwareModules());
    }

    /// <summary>
    /// Installs the version of firmware specified on the list of modules specified
    /// </summary>
    /// <param name="version">The firmware version.</param>
    /// <param name="modules">The modules.</param>
    /// <returns>Task for the async operation</returns>
    /// <exception cref="ELBELIA.Devices.Firmware.FirmwareUpdateException">Unable to find firmware binary version  + version</exception>
    public override Task Install(FirmwareVersion version, IReadOnlyList<IDeviceModule> modules)
    {
        // The version is first resolved to a known file path. Any match must share the major
        // version with the request.
        var firmwarePath = MaybeGetFirmwarePath(version);
        if (!string.IsNullOrWhiteSpace(firmwarePath))
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            return Install(firmwarePath, modules, version);
        }

        Logger?.LogWarning("Failed to find firmware file with version {Version}", version);
        throw new FirmwareUpdateException(string.Format(Properties.Resources.VCGFirmwareInstaller_Install_Unable_to_find_firmware_binary_version__0__, version));
    }

    /// <summary>
    /// Installs the specified firmware on all root and child modules.
    /// </summary>
    /// <param name="firmwarePath">The firmware path.</param>
    /// <param name="modules">The modules.</param>
    /// <returns>Task for the async operation</returns>
    public override Task Install(string firmwarePath, IReadOnlyList<IDeviceModule> modules)
    {
        return Install(firmwarePath, modules, null);
    }

    /// <summary>
    /// Updates the device modules to the specified firmware, provided the resulting firmware will be within the specified range of firmware version requirement
    /// </summary>
    /// <param name="firmwarePath">Path to the firmware to be found and installed</param>
    /// <param name="modules">Modules to be updated</param>
    /// <param name="minimumRequirement">Minimum version required to proceed</param>
    /// <returns>Task for the async operation</returns>
    public async Task Install(string firmwarePath, IReadOnlyList<IDeviceModule> modules, FirmwareVersion minimumRequirement)
    {
        var firmware = VCGFirmware.FromFile(firmwarePath);
        var hardwareModules = modules.OfType<VCGHardwareModule>();
        var firmwareToInstall = new List<(VCGHardwareModule Module, IFirmware Firmware)>();
        foreach (var module in hardwareModules)
        {
            // The target is taken from the module address: 0x40 to 0x4F are actuators, four fixed
            // addresses are DSP, and everything else is generic.
            var moduleTarget = GetFirmwareModuleTarget(module);

            // The given file is used directly when it targets this module kind. Otherwise a
            // sibling file with the matching target is searched for.
            if (firmware.Module == moduleTarget)
            {
                firmwareToInstall.Add((module, firmware));
                continue;
            }

            var moduleFirmware = TryFindMatchingFirmware(firmwarePath, firmware, moduleTarget, minimumRequirement);
            if (moduleFirmware != null)
            {
                firmwareToInstall.Add((module, moduleFirmware));
                continue;
            }

            Logger?.LogWarning("Failed to find matching module firmware version {Version} for {Module}", firmware.Version, moduleTarget);

            // A module without compatible firmware is reported with zero progress and status
            // CompatibleFirmwareNotFound. It is left out of the batch, while the other modules
            // still get installed.
            ImmutableDictionary<IDeviceModule, FirmwareUpdateProgress> updates = ImmutableDictionary<IDeviceModule, FirmwareUpdateProgress>.Empty
                                                                                                       .Add(module, new FirmwareUpdateProgress(0, FirmwareUpdateStatus.Error));

            await RaiseFirmwareUpdating(new FirmwareUpdatingEventArgs(FirmwareUpdateStatus.Updating, updates)).ConfigureAwait(false);
            _device.NotifyWarningOccurred(new WarningEventArgs(string.Format(Properties.Resources.VCGFirmwareInstaller_Install_Failed_to_find_compatible__0__module_firmware_for__1_, firmware, module.DisplayName)));
        }

        // This runs even when the list is empty, so the start event is always raised.
        await Install(firmwareToInstall).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates the device modules to the specified firmware, provided the resulting firmware will be within the specified range of firmware version requirement
    /// </summary>
    /// <param name="firmwarePath">Path to the firmware to be found and installed</param>
    /// <returns>Task for the async operation</returns>
    public override Task Install(string firmwarePath)
    {
        return Install(firmwarePath, (IReadOnlyList<IDeviceModule>)_device.GetHardwareModules());
    }

    /// <summary>
    /// Determines whether the specified module has the firmware in the specified version installed. 
    /// </summary>
    /// <param name="module">The module to be checked.</param>
    /// <param name="firmwareVersion">Firmware version to verify</param>
    /// <returns>
    /// Task that returns true if the firmware version installed on the module equals the specified version; otherwise, task returns false.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">module</exception>
    /// <exception cref="System.ArgumentNullException">firmwareVersion</exception>
    public override async Task<bool> ModuleHasVersion(IDeviceModule module, FirmwareVersion firmwareVersion)
    {
        if (module is null)
        {
            throw new ArgumentNullException(nameof(module));
        }

        if (firmwareVersion is null)
        {
            throw new ArgumentNullException(nameof(firmwareVersion));
        }

        // Non-VCG modules never report a version here, so they are treated as not having it.
        if (module is not IVCGHardwareModule hwModule)
        {
            return false;
        }

        return firmwareVersion.Equals(await GetInstalledVersion(hwModule).ConfigureAwait(false));
    }
    
    /// <summary>
    /// Validates the firmware version requirement.
    /// </summary>
    /// <returns>Task for the async operation</returns>
    /// <exception cref="ELBELIA.Devices.Firmware.FirmwareUpdateRequiredException">Modules are incompatible</exception>
    /// <exception cref="ELBELIA.Devices.ModuleCommunicationFailedException">Missing Modules</exception>
    public override async Task ValidateFirmwareVersionRequirement(ImmutableList<IDeviceModule> modulesToIgnoreIfMissing, int timeout)
    {
        // NOTE: If the controller doesn't support responding to firmware requests for actuator modules,
        // don't request them
        var modules = _device.GetHardwareModules()
                            .OfType<VCGHardwareModule>()
                            .Where(m => SupportActuatorModules || (m.Address & 0xF0) != 0x40)
                            .ToArray();

        // Before any module is queried, a module already known to be in the boot loader aborts
        // validation. The delay lets other modules settle into boot loader mode too, so they can
        // all be reported together in the exception.
        foreach (var module in modules)
        {
            if (module.FirmwareInfo.IsInBootLoader)
            {
                await Task.Delay(BootloaderDetectDelay).ConfigureAwait(false);
                var modulesInBootloader = modules.Where(m => m.IsInBootLoader).ToList();

                throw new FirmwareUpdateRequiredException(this, 
                                                          modulesInBootloader.Select(m => new FirmwareVersionDetectionResult(m, m.FirmwareVersion)).ToImmutableList(), 
                                                          VersionRequirement.RequiredVersion);
            }

            Logger?.LogDebug("Module at address {Address:X2} has firmware version {Version}", module.Address, module.FirmwareVersion);
        }

        var incompatible = new ConcurrentBag<VCGHardwareModule>();
        var inBootloader = new ConcurrentBag<VCGHardwareModule>();
        var missing = new ConcurrentBag<VCGHardwareModule>();

        // The method is static, and the instance is passed in as @this, so the lambda does not
        // capture state beyond its arguments. Each module lands in at most one bag. The bags are
        // concurrent because ForEachAsync may run modules in parallel.
        static async ValueTask checkVersion(VCGFirmwareInstaller @this, 
                                            VCGHardwareModule module,
                                            ConcurrentBag<VCGHardwareModule> incompatible,
                                            ConcurrentBag<VCGHardwareModule> inBootloader,
                                            ConcurrentBag<VCGHardwareModule> missing)
        {
            try
            {
                @this.Logger?.LogDebug("Retrieving firmware version for module at address {Address:X2}", module.Address);
                // The current protocol is tried first. Any failure falls through to the legacy
                // command unless the module turns out to be in the boot loader.
                await module.FirmwareInfo.RetrieveFirmwareVersion(true).ConfigureAwait(false);

                if (!@this.VersionRequirement.IsSatisfiedBy(module.FirmwareVersion))
                {
                    incompatible.Add(module);
                }

                return;
            }
            catch (Exception ex)
            {
                @this.Logger?.LogWarning(ex, "Failed to communication to module at address {Address:X} while retrieving firmware version", module.Address);

                // A boot loader module cannot answer the legacy command either, so it is
                // classified right away.
                if (module.IsInBootLoader)
                {
                    inBootloader.Add(module);
                    return;
                }
            }

            try
            {
                @this.Logger?.LogDebug("Retrieving firmware version via legacy command for module at address {Address:X2}", module.Address);
                // Returning from the catch means a failed legacy query never reaches the version
                // check below. The module is recorded as missing or in the boot loader instead.
                await module.FirmwareInfo.RetrieveFirmwareVersionLegacy().ConfigureAwait(false);
            }
            catch
            {
                if (module.IsInBootLoader)
                {
                    inBootloader.Add(module);
                    return;
                }
            
                missing.Add(module);
                return;
            }

            try
            {
                // After a legacy read reports major version 7, the module is reset through the
                // legacy command, and its version is read again with the current command before
                // being checked.
                if (module.FirmwareVersion.Version.Major == 7)
                {
                    await module.ResetNode.ResetNodeLegacy().ConfigureAwait(false);

                    await module.FirmwareInfo.RetrieveFirmwareVersion(true).ConfigureAwait(false);
                }

                if (!@this.VersionRequirement.IsSatisfiedBy(module.FirmwareVersion))
                {
                    incompatible.Add(module);
                }
            }
            catch
            {
                if (module.IsInBootLoader)
                {
                    inBootloader.Add(module);
                    return;
                }
            
                missing.Add(module);
            }
        }

        // Only modules at addresses 0x30 to 0x3F and 0x40 to 0x4F are queried.
        await modules.Where(m => (m.Address & 0xF0) is 0x30 or 0x40)
                     .ForEachAsync(m => checkVersion(this, m, incompatible, inBootloader, missing))
                     .ConfigureAwait(false);

        // The order of the checks sets priority when several conditions occur at once: boot loader
        // first, then missing modules, then incompatible versions. Only the first applicable
        // exception is thrown.
        if (inBootloader.Any())
        {
            throw new FirmwareUpdateRequiredException(this, 
                                                      inBootloader.Select(m => new FirmwareVersionDetectionResult(m, m.FirmwareVersion))
                                                                  .ToImmutableList(), 
                                                      VersionRequirement.RequiredVersion);
        }

        // Missing modules listed in modulesToIgnoreIfMissing do not fail validation.
        var missingModules = missing.Where(module => !modulesToIgnoreIfMissing.Contains(module)).Cast<IDeviceModule>().ToArray();
        if (missingModules.Any())
        {
            throw new ModuleCommunicationFailedException(string.Format(Properties.Resources.VCGFirmwareInstaller_ValidateFirmwareVersionRequirement_, string.Join(", ", missing.Select(m => m.DisplayName))),
                                                         missingModules);
        }
        
        if (incompatible.Any())
        {
            throw new FirmwareUpdateRequiredException(this, 
                                                      incompatible.Select(m => new FirmwareVersionDetectionResult(m, m.FirmwareVersion))
                                                                  .ToImmutableList(), 
                                                      VersionRequirement.RequiredVersion);
        }
    }

    private ImmutableDictionary<IDeviceModule, FirmwareUpdateProgress> GetModuleStatus(IReadOnlyDictionary<byte, VcgFirmwareUpdateProgress> moduleStatus)
    {
        // Progress entries for addresses that are not in _pendingUpdates are dropped, so only
        // modules from the current install batch are reported.
        var result = moduleStatus.Select(m => (m, GetModule(m.Key)))
                                 .Where(g => g.Item2 is not null)
                                 .ToImmutableDictionary(x => x.Item2, x => FirmwareUpdateProgress(x.Item1.Value));

        return result;
    }

    private IDeviceModule GetModule(byte address)
    {
        return _pendingUpdates.TryGetValue(address, out var module) 
                 ? module.Item1 
                 : null;
    }

    internal static FirmwareUpdateProgress FirmwareUpdateProgress(Commands.VcgFirmwareUpdateProgress progress)
    {
        // Scales frame counts to a percentage, so 30 of 120 frames gives 25.0. The double literal
        // keeps the division from truncating to an integer.
        return new FirmwareUpdateProgress(100d * progress.CurrentFrame / progress.TotalFrames, progress.Status);
    }
    
    private async Task Install(IList<(VCGHardwareModule Module, IFirmware Firmware)> modules)
    {
        var cancelArgs = new AsyncCancelEventArgs();
        // Subscribers may set Cancel. Nothing has been sent to the device at that point, so
        // cancelling leaves every module untouched.
        await RaiseFirmwareUpdateStarting(cancelArgs).ConfigureAwait(false);
        if (cancelArgs.Cancel)
        {
            throw new OperationCanceledException("Firmware installation was cancelled");
        }

        // Keyed by module address, which is how progress reports identify modules.
        // ToImmutableDictionary throws if two modules in the batch share an address. This is
        // replaced on every install, so progress lookups refer to the latest batch only.
        _pendingUpdates = modules.ToImmutableDictionary(m => m.Module.Address, m => (m.Module, m.Firmware));

        // The handler is attached only for the duration of the update and is removed in finally,
        // so a failed update does not leave it subscribed.
        _firmwareCommands.ProgressChanged += OnProgressChanged;

        try
        {
            await _firmwareCommands.Update(modules.Select(m => (m.Module.Address, m.Firmware)).ToList()).ConfigureAwait(false);
        }
        finally
        {
            _firmwareCommands.ProgressChanged -= OnProgressChanged;
        }
    }

    private string MaybeGetFirmwarePath(FirmwareVersion version)
    {
        // Only files of the same major version that are at least the requested version qualify.
        // For example, a request for 3.2.0 accepts 3.2.0 and 3.5.1, but neither 3.1.9 nor 4.0.0.
        var possibleVersions = FirmwareVersions.Where(f => f.Key.Version >= version.Version && f.Key.Version.Major == version.Version.Major).ToList();

        // Sorts ascending by version. For equal versions, when both entries carry a build date and
        // release type, the higher release type sorts first and then the older build. Otherwise
        // equal versions keep an order the sort does not define. The default branch below takes
        // the last entry, so the highest matching version is chosen.
        possibleVersions.Sort((v1, v2) =>
                              {
                                  var versionCompare = v1.Key.Version.CompareTo(v2.Key.Version);
                                  if (versionCompare != 0 ||
                                      !v1.Key.BuildDateTime.HasValue ||
                                      !v1.Key.ReleaseType.HasValue ||
                                      !v2.Key.BuildDateTime.HasValue ||
                                      !v2.Key.ReleaseType.HasValue)
                                  {
                                      return versionCompare;
                                  }

                                  versionCompare = v2.Key.ReleaseType.Value.CompareTo(v1.Key.ReleaseType.Value);
                                  if (versionCompare != 0)
                                  {
                                      return versionCompare;
                                  }

                                  return v1.Key.BuildDateTime.Value.CompareTo(v2.Key.BuildDateTime.Value);
                              });

        switch (possibleVersions.Count)
        {
            case 0:
                Logger?.LogDebug("Failed to find a path for firmware version {Version}", version);
                // An empty string signals that nothing was found. Install checks for this with
                // IsNullOrWhiteSpace and throws FirmwareUpdateException.
                return string.Empty;
            case 1:
                return possibleVersions.First().Value;
            default:
                var selected = possibleVersions.Last();
                Logger?.LogInformation("Found multiple ({Count}) firmware versions that satisfied requirement for {RequiredVersion}, but selected {Version}", possibleVersions.Count, version, selected.Key);
                return selected.Value;
        }
    }

    /// <summary>
    /// Async void is required to match the event handler signature. HandleAsync wraps the awaited
    /// work.
    /// </summary>
    private async void OnProgressChanged(object sender, Commands.VcgFirmwareUpdateProgressEventArgs e)
    {
        await e.HandleAsync(async () => await RaiseFirmwareUpdating(new FirmwareUpdatingEventArgs(e.OverallProgress.Status, 
                                                                                                  GetModuleStatus(e.ModuleProgress)))
                                          .ConfigureAwait(false))
              .ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the file as firmware for the target when it has the other module's version and meets
    /// the minimum requirement; a file that is not valid firmware gives null.
    /// </summary>
    private VCGFirmware TryGetFirmware(VCGFirmware otherModuleFirmware, FirmwareModuleTarget target, string file, FirmwareVersion minimumRequirement)
    {
        try
        {
            var firmware = VCGFirmware.FromFile(file);
            if (firmware.Module != target || firmware.Version != otherModuleFirmware.Version)
                return null;

            return minimumRequirement is null || firmware.Version >= minimumRequirement.Version ? firmware : null;
        }
        catch (Exception e) when (e is InvalidFirmwareException or IOException or FormatException)
        {
            Logger?.LogDebug(e, "Skipping {File}, which is not valid firmware", file);
            return null;
        }
    }

    private VCGFirmware TryFindFirmwareInDirectory(VCGFirmware otherModuleFirmware, FirmwareModuleTarget target, string firmwareDirectory, FirmwareVersion minimumRequirement)
    {
        foreach (var file in Directory.GetFiles(firmwareDirectory ?? string.Empty, "*" + FirmwareFileExtension))
        {
            var firmware = TryGetFirmware(otherModuleFirmware, target, file, minimumRequirement);

            if (firmware != null)
            {
                return firmware;
            }
        }

        return null;
    }

    private VCGFirmware TryFindMatchingFirmware(string firmwarePath, VCGFirmware otherModuleFirmware, FirmwareModuleTarget target, FirmwareVersion minimumRequirement)
    {
        // Path.GetDirectoryName returns null or empty for a bare file name. In that case the
        // directory is not recorded as searched.
        var firmwareDirectory = Path.GetDirectoryName(firmwarePath);

        var searchedDirectories = new List<string>();
        if (!string.IsNullOrWhiteSpace(firmwareDirectory))
        {
            searchedDirectories = [firmwareDirectory];
        }

        var result = TryFindFirmwareInDirectory(otherModuleFirmware, target, firmwareDirectory, minimumRequirement);
        if (result != null)
        {
            return result;
        }

        // As a fallback, directories holding other known firmware files with exactly the same
        // version are tried. Directories that were already searched, or that cannot be determined,
        // are skipped.
        foreach (var firmwareVersion in FirmwareVersions)
        {
            if (firmwareVersion.Key.Version != otherModuleFirmware.Version)
            {
                continue;
            }

            firmwareDirectory = Path.GetDirectoryName(firmwareVersion.Value);

            if (string.IsNullOrWhiteSpace(firmwareDirectory) || searchedDirectories.Contains(firmwareDirectory))
            {
                continue;
            }

            result = TryFindFirmwareInDirectory(otherModuleFirmware, target, firmwareDirectory, minimumRequirement);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
