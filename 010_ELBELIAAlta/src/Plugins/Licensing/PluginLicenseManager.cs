// Stand-in for the plugin licence service (a licence server): it holds no plugin licence, so every check refuses.
using DorneBex.Licensing;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;

namespace ELBELIA.Alta.Licensing;

public sealed class PluginLicenseManager : IPluginLicenseManager
{
    /// <summary>
    /// The lowest platform: plugins that require an edition are skipped.
    /// </summary>
    public Platform CurrentPlatform => Platform.Default;

    public bool DemoEnabled => false;

    public Task<IPluginLicense?> GetLicense(PluginManifest pluginManifest) => Task.FromResult<IPluginLicense?>(null);

    public Task CheckLicenseValidity(PluginManifest pluginManifest) => throw new PluginNotLicensedException();

    public bool IsFeatureEnabled(string v) => false;
}
