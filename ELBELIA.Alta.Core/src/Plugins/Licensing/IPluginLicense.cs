/*
 * Reports a plugin's license as one of three states: not licensed, active or expired.
 */
namespace ELBELIA.Alta.Plugins.Licensing
{
    public interface IPluginLicense
    {
        PluginLicenseState PluginLicenseState { get; }
    }
}
