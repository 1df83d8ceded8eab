using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace ELBELIA.Devices.Firmware;

/// <summary>
///     Represents a type that is able to locate and install firmware.
/// </summary>
public interface IFirmwareInstaller
{
    /// <summary>
    ///     Gets a list of the available versions of the firmware that this <see cref="FirmwareInstaller{TExtendedDevice}" />
    ///     can install.
    /// </summary>
    IList<FirmwareVersion> AvailableVersions { get; }

    /// <summary>
    ///     Gets the file extension of the firmware.
    /// </summary>
    string FirmwareFileExtension { get; }

    /// <summary>
    /// Name of the firmware shown for this installer.
    /// </summary>
    string FirmwareName { get; }
    /// <summary>
    /// Modules of the parent device that carry firmware this installer can update.
    /// </summary>
    IList<IDeviceModule> ModulesWithFirmware { get; }
    /// <summary>
    /// The version the device's modules must meet; checked by ValidateFirmwareVersionRequirement.
    /// </summary>
    FirmwareVersionRequirement VersionRequirement { get; }

    /// <summary>
    ///     Gets the device that owns this installer.
    /// </summary>
    IDevice ParentDevice { get; }

    /// <summary>
    /// Adds a folder searched for firmware files, which fill AvailableVersions.
    /// </summary>
    void AddSearchPath(string path);

    /// <summary>
    ///     Occurs when update of a device's modules are about start.
    /// </summary>
    event EventHandler<AsyncCancelEventArgs>? FirmwareUpdateStarting;

    /// <summary>
    ///     Occurs when the progress of an update has changed.
    /// </summary>
    event EventHandler<FirmwareUpdatingEventArgs>? FirmwareUpdating;

    /// <summary>
    ///     Gets the version of the specified firmware from the file.
    /// </summary>
    FirmwareVersion GetFirmwareVersion(string firmwarePath);

    /// <summary>
    /// Returns null when the version cannot be read from the module.
    /// </summary>
    Task<FirmwareVersion?> GetInstalledVersion(IDeviceModule module);

    /// <summary>
    /// Name used to show the module during an update.
    /// </summary>
    string GetModuleName(IDeviceModule module);

    /// <summary>
    ///     Installs an update to the device's firmware.
    /// </summary>
    /// <param name="version">The version to install.</param>
    Task Install(FirmwareVersion version);

    /// <summary>
    /// Installs the version on the listed modules only.
    /// </summary>
    Task Install(FirmwareVersion version, IReadOnlyList<IDeviceModule> modules);

    /// <summary>
    ///     Installs an update to the device's firmware.
    /// </summary>
    /// <param name="firmwarePath">The file location of the firmware to update to.</param>
    /// <param name="modules">The modules to update the firmware for..</param>
    Task Install(string firmwarePath, IReadOnlyList<IDeviceModule> modules);

    /// <summary>
    ///     Installs an update to the device's firmware.
    /// </summary>
    /// <param name="firmwarePath">The file location of the firmware to update to.</param>
    Task Install(string firmwarePath);

    /// <summary>
    ///     Determines whether the module has the specified firmware version.
    /// </summary>
    Task<bool> ModuleHasVersion(IDeviceModule module, FirmwareVersion firmwareVersion);

    /// <summary>
    ///     Validates the <see cref="FirmwareVersionRequirement" /> of the device.
    /// </summary>
    Task ValidateFirmwareVersionRequirement(ImmutableList<IDeviceModule> modulesToIgnoreIfMissing, int timeout);
}
