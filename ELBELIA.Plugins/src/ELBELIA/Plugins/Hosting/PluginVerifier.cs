/*
 * Checks a plugin configuration before it is used, and throws a different exception type for each
 * kind of failure. Missing data files raise PluginCorruptException. Manifest fields that do not
 * fit the plugin file type raise InvalidPluginManifestException, and unresolved dependencies raise
 * PluginMissingDependencyException. An application version below the manifest minimum raises
 * PluginMirusVersionException. The three public checks share no state beyond the logger, so they
 * can run in any order, and each returns normally only when its check passes.
 */
using System;
using System.IO;
using System.Linq;
using ELBELIA.Alta.Plugins;

using Microsoft.Extensions.Logging;
using DorneBex.Core.IO;

namespace ELBELIA.Plugins.Hosting
{
    /// <summary>
    /// Verifies the plugin files and manifest are correct.
    /// </summary>
    public class PluginVerifier
    {
        /// <summary>
        /// Used only to list the missing file paths before PluginCorruptException is thrown.
        /// </summary>
        private readonly ILogger _logger;

        public PluginVerifier(ILogger<PluginVerifier> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Verifies that all files defined in the specified manifest exist, and throws an exception if there are missing files.
        /// </summary>
        /// <param name="pluginConfiguration">The plugin configuration.</param>
        public void VerifyFiles(PluginConfiguration pluginConfiguration)
        {
            // The plugin's own files are checked first, so if they are missing the method throws
            // before any dependency is examined.
            CheckManifestDataFiles(pluginConfiguration.PluginManifest, pluginConfiguration.PluginRoot, pluginConfiguration.FileSystem);

            // A null dependency list means there is nothing more to check, not an error.
            if (pluginConfiguration.Dependencies != null)
            {
                foreach (var dependency in pluginConfiguration.Dependencies)
                {
                    // Each dependency's data files are resolved against that dependency's own
                    // root, not the plugin root.
                    CheckManifestDataFiles(dependency.PluginManifest, pluginConfiguration.GetDependencyRoot(dependency), pluginConfiguration.FileSystem);
                }
            }
        }

        /// <summary>
        /// Verifies that the specified manifest has a valid layout for the specified plugin configuration and throws an exception if it doesn't.
        /// </summary>
        /// <param name="configuration">The plugin configuration.</param>
        public void VerifyManifest(PluginConfiguration configuration)
        {
            // Only Assembly plugins need an assembly path and a creator name; other file types
            // skip this block.
            if (configuration.PluginManifest.PluginFileType == PluginFileType.Assembly)
            {
                if (string.IsNullOrEmpty(configuration.GetAssemblyPath()))
                {
                    throw new InvalidPluginManifestException(string.Format(Alta.Properties.Resource.PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_assembly_file_could_not_be_found_, configuration.PluginManifest.PluginName));
                }

                if (string.IsNullOrEmpty(configuration.PluginManifest.FullyQualifiedCreatorName))
                {
                    throw new InvalidPluginManifestException(string.Format(Alta.Properties.Resource.PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_fully_qualified_creator_name_cannot_be_null_, configuration.PluginManifest.PluginName));
                }
            }

            // Script plugins need both a script file name and a class name; an empty string fails
            // just like null.
            if (configuration.PluginManifest.PluginFileType == PluginFileType.Script)
            {
                if (string.IsNullOrEmpty(configuration.PluginManifest.ScriptFileName))
                {
                    throw new InvalidPluginManifestException(string.Format(Alta.Properties.Resource.PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_script_file_name_cannot_be_null_, configuration.PluginManifest.PluginName));
                }

                if (string.IsNullOrEmpty(configuration.PluginManifest.ScriptClassName))
                {
                    throw new InvalidPluginManifestException(string.Format(Alta.Properties.Resource.PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_script_class_name_cannot_be_null_, configuration.PluginManifest.PluginName));
                }
            }

            // When either list is null, the dependency check is skipped entirely rather than
            // treated as a failure.
            if (configuration.Dependencies != null && configuration.PluginManifest.Dependencies != null)
            {
                // A manifest dependency counts as missing when no resolved dependency has a
                // PluginId equal to its ComponentId. For example, if the manifest lists A and B
                // but only A was resolved, the result is [B]. The exception carries every missing
                // entry, not just the first.
                var missingDependencies = configuration.PluginManifest.Dependencies.Where(dependency =>
                    configuration.Dependencies.FirstOrDefault(d => d.PluginManifest.PluginId == dependency.ComponentId) == null).ToArray();

                if (missingDependencies.Length > 0)
                {
                    throw new PluginMissingDependencyException(Alta.Properties.Resource.PluginVerifier_VerifyManifest_The_plugin_is_missing_some_files_and_needs_to_be_repaired_, missingDependencies);
                }
            }
        }

        /// <summary>
        /// Verifies that the application version meets the minimum version required by the plugin and throws an exception if it doesn't.
        /// </summary>
        /// <param name="configuration">The plugin configuration.</param>
        public void VerifyMirus(PluginConfiguration configuration)
        {
            // Only major and minor are compared. A minimum of 2.3.9 against a current 2.3.1
            // becomes 2.3 against 2.3 and passes, while 2.4 against 2.3 throws. The message still
            // shows the full minimum version.
            var minRequired = configuration.PluginManifest.MinimumMirusVersion;
            minRequired = new Version(minRequired.Major, minRequired.Minor);

            var currentActualVersion = configuration.MirusVersion;
            currentActualVersion = new Version(currentActualVersion.Major, currentActualVersion.Minor);

            if (currentActualVersion < minRequired)
            {
                throw new PluginMirusVersionException(string.Format(Alta.Properties.Resource.PluginVerifier_VerifyMirus_The_plugin_requires_application_version__0__or_greater_, configuration.PluginManifest.MinimumMirusVersion));
            }
        }

        /// <summary>
        /// Returns silently when the manifest lists no data files or no root is known, so those
        /// cases never count as corrupt.
        /// </summary>
        private void CheckManifestDataFiles(PluginManifest manifest, string pluginRoot, FileSystem fileSystem)
        {
            if (manifest.PluginDataFiles == null || string.IsNullOrEmpty(pluginRoot))
            {
                return;
            }

            // Every listed file is joined to the root and tested, so the log and MissingFiles name
            // all absent files, not only the first.
            var missingFiles = manifest.PluginDataFiles.Select(file => fileSystem.Path.Combine(pluginRoot, file)).Where(path => !fileSystem.File.Exists(path)).ToList();
            if (missingFiles.Count > 0)
            {
                _logger.LogError("Plugin {0} is missing files:", manifest.PluginName);
                foreach (var file in missingFiles)
                {
                    _logger.LogError(file);
                }

                throw new PluginCorruptException(Alta.Properties.Resource.PluginVerifier_CheckManifestDataFiles_The_plugin_is_missing_files_in_the_plugin_directory_, manifest)
                {
                    MissingFiles = missingFiles,
                };
            }
        }
    }
}
