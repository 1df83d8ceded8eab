/*
 * Declares an asynchronous license check run against a plugin configuration.
 */
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;

namespace ELBELIA.Plugins.Hosting
{
    public interface IPluginLicenseVerifier
    {
	   Task VerifyLicense(PluginConfiguration configuration);
    }
}
