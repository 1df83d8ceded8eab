/*
 * Extends the base plugin configuration with a license manager, so that a configuration built for
 * a manifest can ask that manager to check the manifest's license asynchronously.
 */
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using DorneBex.Core.IO;

namespace ELBELIA.Plugins.Hosting;

public sealed class LicensedPluginConfiguration : PluginConfiguration
{
    private readonly IPluginLicenseManager _pluginLicenseManager;

    public LicensedPluginConfiguration(
        PluginManifest pluginManifest,
        FileSystem fileSystem,
        System.Version mirusVersion,
        IPluginLicenseManager pluginLicenseManager)
        : base(pluginManifest, fileSystem, mirusVersion)
    {
        _pluginLicenseManager = pluginLicenseManager;
    }

    /// <summary>
    /// Passes the manifest held by the base configuration and returns the manager's own task.
    /// </summary>
    public Task EnsureValidLicense() => _pluginLicenseManager.CheckLicenseValidity(PluginManifest);
}
