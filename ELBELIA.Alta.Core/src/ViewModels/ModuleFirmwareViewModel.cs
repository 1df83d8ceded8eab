/*
 * Presents one device module's detected firmware for display, pairing the module with its version
 * and asking the installer for the module's name.
 */
using System.ComponentModel;
using System.Globalization;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using DorneBex.Mvvm.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELBELIA.Alta.ViewModels;

public sealed class ModuleFirmwareViewModel : ViewModelBase
{
    private readonly IFirmwareInstaller _firmwareInstaller;

    public ModuleFirmwareViewModel(IDeviceModule module, FirmwareVersion version, IFirmwareInstaller firmwareInstaller)
    {
        Module = module;
        FirmwareVersion = version;
        _firmwareInstaller = firmwareInstaller;
    }

    public FirmwareVersion FirmwareVersion { get; }

    public IDeviceModule Module { get; }

    /// <summary>
    /// Computed through the installer on each read, not cached.
    /// </summary>
    public string Name => _firmwareInstaller.GetModuleName(Module);

    /// <summary>
    /// Example: a Version that prints as 2.1 with Beta gives 2.1 beta. Any release type not matched
    /// in the inner switch gives 2.1 followed by a trailing space, because the format keeps the
    /// separator.
    /// </summary>
    [Localizable(false)]
    public string DisplayVersion => FirmwareVersion.ReleaseType switch
    {
        FirmwareReleaseType.Bootloader => ELBELIA.Devices.Properties.Resource.FirmwareVersion_Bootloader,
        FirmwareReleaseType.Unknown => "unknown",
        _ => string.Format(CultureInfo.CurrentCulture, "{0} {1}", FirmwareVersion.Version, FirmwareVersion.ReleaseType switch
        {
            FirmwareReleaseType.Alpha => "alpha",
            FirmwareReleaseType.Beta => "beta",
            FirmwareReleaseType.Development => "development",
            _ => string.Empty,
        })
    };
}
