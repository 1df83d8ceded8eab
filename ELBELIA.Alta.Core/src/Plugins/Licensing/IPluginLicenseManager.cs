/*
 * Answers licensing questions for plugins: the current platform, whether demo mode is on, a
 * manifest's license or null, a validity check by manifest, and whether a named feature is
 * enabled.
 */
using DorneBex.Licensing;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins.Licensing
{
    public interface IPluginLicenseManager
    {
        Platform CurrentPlatform { get; }

        bool DemoEnabled { get; }

        Task<IPluginLicense?> GetLicense(PluginManifest pluginManifest);

        Task CheckLicenseValidity(PluginManifest pluginManifest);

        bool IsFeatureEnabled(string v);
    }
}
