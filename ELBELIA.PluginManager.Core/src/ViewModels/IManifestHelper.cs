using ELBELIA.Alta.Plugins;
using System.Collections.Generic;

namespace ELBELIA.PluginManager.ViewModels;

/// <summary>
/// Defines the methods required of a manifest helper class.
/// </summary>
/// <remarks>
/// The manifest helper instance is used for reading and writing manifest information while performing uninstall operations.
/// This is necessary when Mirus and the plugins installation directory become uncoupled / unlinked from the manifest and metadata information.
/// </remarks>
public interface IManifestHelper
{
	/// <summary>
	/// Enumerates the installed manifests.
	/// </summary>
	/// <returns></returns>
	IEnumerable<PluginManifest> GetInstalledManifests();

	/// <summary>
	/// Enumerates the uninstalled manifests and returns them as a tuple with the name.
	/// </summary>
	/// <returns></returns>
	IEnumerable<(PluginManifest Manifest, string PluginPackagePath)> GetUninstalledManifests();

	/// <summary>
	/// Uninstalls the manifest by writing metadata to the specified location.
	/// </summary>
	/// <param name="manifest"></param>
	void Uninstall(PluginManifest manifest);
}
