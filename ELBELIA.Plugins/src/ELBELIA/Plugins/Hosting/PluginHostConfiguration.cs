/*
 * Holds the host-wide settings that plugin configurations are built from: the file system, the
 * license manager, the host version and the plugins, manifest and configuration root directories.
 * The two services are fixed at construction. The version and the three roots stay null until
 * ConfigureHostVersion and ConfigurePaths are called, so a BuildPluginConfiguration call made
 * before then passes a null version along.
 */
using System;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Alta.Properties;
using DorneBex.Core.IO;

namespace ELBELIA.Plugins.Hosting;

public class PluginHostConfiguration
{
    public PluginHostConfiguration(FileSystem fileSystem, IPluginLicenseManager pluginLicenseManager)
    {
        // Both services are required, so a null value fails construction at once instead of at the
        // first plugin build.
        PluginLicenseManager = pluginLicenseManager ?? throw new ArgumentNullException(nameof(pluginLicenseManager));
        FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <summary>
    /// The plugin license manager.
    /// </summary>
    public IPluginLicenseManager PluginLicenseManager { get; }

    /// <summary>
    /// The current configuration root.
    /// </summary>
    public string ConfigurationRoot
    {
        get;
        private set;
    }

    /// <summary>
    /// File system root.
    /// </summary>
    public FileSystem FileSystem { get; }

    /// <summary>
    /// Host version (core).
    /// </summary>
    public Version HostVersion { get; private set; }

    /// <summary>
    /// The current manifest root.
    /// </summary>
    public string ManifestRoot
    {
        get;
        private set;
    }

    /// <summary>
    /// The current plugins root.
    /// </summary>
    public string PluginsRoot
    {
        get;
        private set;
    }

    /// <summary>
    /// Build a plugin configuration.
    /// </summary>
    public PluginConfiguration BuildPluginConfiguration(PluginManifest pluginManifest)
    {
        // Each call creates a new licensed configuration that shares this host's file system,
        // current version and license manager; nothing is cached.
        return new LicensedPluginConfiguration(pluginManifest, FileSystem, HostVersion, PluginLicenseManager);
    }

    /// <summary>
    ///  Configure host version
    /// </summary>
    public void ConfigureHostVersion(Version hostVersion)
    {
        if (hostVersion == null)
        {
            throw new ArgumentNullException(nameof(hostVersion));
        }

        // This can be called again, and only configurations built afterwards receive the new
        // version.
        HostVersion = hostVersion;
    }

    /// <summary>
    ///     Configure the current paths.
    /// </summary>
    public void ConfigurePaths(string pluginsRoot, string manifestRoot, string configurationRoot)
    {
        // All three roots are validated before any is assigned, so a failing call leaves the
        // earlier values unchanged. An empty string is also reported as ArgumentNullException.
        if (string.IsNullOrEmpty(pluginsRoot))
        {
            throw new ArgumentNullException(nameof(pluginsRoot));
        }

        if (string.IsNullOrEmpty(manifestRoot))
        {
            throw new ArgumentNullException(nameof(manifestRoot));
        }
        if (string.IsNullOrEmpty(configurationRoot))
        {
            throw new ArgumentNullException(nameof(configurationRoot));
        }

        // Existence is checked through the injected FileSystem rather than directly through
        // System.IO.
        if (!FileSystem.Directory.Exists(pluginsRoot))
        {
            throw new ArgumentException(Resource.PluginHostConfiguration_ConfigurePaths_The_plugins_root_doesn_t_point_to_an_existing_directory_);
        }

        if (!FileSystem.Directory.Exists(manifestRoot))
        {
            throw new ArgumentException(Resource.PluginHostConfiguration_ConfigurePaths_The_manifest_root_doesn_t_point_to_an_existing_directory_);
        }

        if (!FileSystem.Directory.Exists(configurationRoot))
        {
            throw new ArgumentException(Resource.PluginHostConfiguration_ConfigurePaths_The_configuration_root_doesn_t_point_to_an_existing_directory_);
        }

        PluginsRoot = pluginsRoot;
        ManifestRoot = manifestRoot;
        ConfigurationRoot = configurationRoot;
    }
}
