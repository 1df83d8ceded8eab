/*
 * Installs one plugin package and uninstalls an installed one. InstallSingle checks the manifest,
 * the application data root, the target folder and each dependency before it writes anything. It
 * then takes the inner plugin zip out of the package into a temporary folder and extracts it over
 * the install folder. Next it keeps a copy of the package and writes the manifest last, reporting
 * progress at 25, 75 and 100. UninstallSingle undoes this through RemoveInstalledFiles, the
 * manifest delete and, optionally, the package copy, then marks the package not installed.
 */
#region Imports

using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;
using ELBELIA.PluginManager.Core.Properties;

#endregion

namespace ELBELIA.PluginManager
{
    /// <summary>
    /// Installing and uninstalling a single plugin package: its plugin files go to the plugin's install folder, its manifest
    /// to the plugins directory (where the plugin host reads it) and the package itself to the installed packages folder.
    /// </summary>
    public partial class MirusPluginPackage
    {
        #region Instance Methods

        private RunWorkerCompletedEventArgs InstallSingle(CancellationToken token)
        {
            if (this.Manifest == null) throw new InvalidOperationException(Resources.MirusPluginPackage_InstallSingle_Plugin_package_must_have_a_manifest_in_order_to_install);
            if (!Directory.Exists(this._currentPaths.ApplicationDataRoot)) throw new InvalidOperationException(Resources.MirusPluginPackage_InstallSingle_Mirus_must_be_installed_before_plugins_can_be_installed);

            var pluginsRoot = this._currentPaths.GetSpecialPath(MirusPaths.SpecialPath.InstalledPluginsRoot);
            var extractionLocation = this.ExtractionLocation;
            // The target must be the plugins root itself or have it as a parent. For a root of
            // ...\Plugins, ...\Plugins\Foo passes and ...\Other throws before anything is written.
            if (!extractionLocation.HasParent(pluginsRoot) && !DirectoryPath.IsSamePath(extractionLocation, pluginsRoot))
                throw new InvalidOperationException(string.Format(Resources.MirusPluginPackage_InstallSingle_Invalid_install_path__0____Plugin_installer_will_only_install_to__1_, extractionLocation, pluginsRoot));

            if (this.Manifest.Dependencies != null)
            {
                foreach (var dependency in this.Manifest.Dependencies)
                {
                    // Dependencies are checked in manifest order, so the first one that cannot be
                    // ensured is the one the exception names.
                    if (EnsureDependencyInstalled(dependency) == false)
                        throw new DependencyNotInstalledException(string.Format(Resources.MirusPluginPackage_InstallSingle_Plugin_requires_dependency__0___1__which_is_not_installed, dependency.ComponentName, dependency.MinimumComponentVersion));
                }
            }

            // The using declaration disposes the temporary folder only when the method exits, so
            // pluginZip stays usable for the second archive below.
            using var tempDirectory = TempDirectory.Create();
            var pluginZip = tempDirectory.Directory.CombineWithFilePath(PluginZipFileName);
            using (ZipArchive archive = ZipFile.OpenRead(this.FilePath))
            {
                // Matches on the entry's file name without its folder, so the inner zip is found
                // wherever it sits in the package; the first match wins.
                var entry = archive.Entries.FirstOrDefault(e => e.Name == PluginZipFileName);
                if (entry == null) throw new InvalidOperationException(Resources.MirusPluginPackage_InstallSingle_No_plugin_files_found_to_install);
                entry.ExtractToFile(pluginZip, true);
            }

            ReportInstallProgress(25);
            // Cancellation is checked only between stages, so a cancel takes effect after a stage
            // ends, never inside an extraction.
            token.ThrowIfCancellationRequested();

            using (ZipArchive pluginArchive = ZipFile.OpenRead(pluginZip))
            {
                // An empty inner zip is refused before the install folder is touched.
                if (pluginArchive.Entries.Count == 0) throw new InvalidOperationException(Resources.MirusPluginPackage_InstallSingle_No_plugin_files_found_to_install);
                extractionLocation.Touch();
                // Overwrite is on, so files left by an earlier install of the same plugin are
                // replaced rather than raising an exception.
                pluginArchive.ExtractToDirectory(extractionLocation, true);
            }

            this._logger.LogInformation("Installed plugin files of {Plugin} to {Path}", this.Manifest.PluginName, extractionLocation);
            ReportInstallProgress(75);
            token.ThrowIfCancellationRequested();

            // The package is kept where repair and uninstall look for it, unless it is opened from there already.
            var installedPackage = new FilePath(this.InstalledPackageLocation);
            if (!DorneBex.Core.IO.FilePath.IsSamePath(installedPackage, new FilePath(this.FilePath)))
            {
                installedPackage.Parent.Touch();
                File.Copy(this.FilePath, installedPackage, true);
            }

            // Saved last, so a throw at any earlier step leaves no manifest at the install path
            // for the host to read.
            this.Manifest.Save(PluginManifestHelper.GetInstallPath(this.Manifest, this._currentPaths));
            ReportInstallProgress(100);

            // The result carries the manifest, with no error and not cancelled.
            return new RunWorkerCompletedEventArgs(this.Manifest, null, false);
        }

        #endregion

        #region Class Methods

        /// <summary>Removes the plugin files that the manifest lists from the plugin's install folder (and the folder, once empty).</summary>
        /// <param name="manifest">The manifest of the installed plugin.</param>
        /// <param name="paths">The paths.</param>
        public static void RemoveInstalledFiles(PluginManifest manifest, MirusPaths paths)
        {
            // A null RelativeInstallPath resolves to the plugins root itself.
            var installLocation = paths.GetSpecialPath(MirusPaths.SpecialPath.InstalledPluginsRoot)
                .Combine(manifest.RelativeInstallPath ?? string.Empty)
                .MakeAbsolute();
            if (!installLocation.Exists) return;

            // Only files the manifest lists are deleted, and other files in the folder stay. A
            // null list deletes nothing.
            foreach (var file in manifest.PluginDataFiles ?? Array.Empty<string>())
            {
                new FilePath(installLocation.CombineWithFilePath(file)).TryDelete();
            }

            // The plugins root is never removed, even when empty. Any other folder is removed only
            // when nothing is left in it.
            if (!DirectoryPath.IsSamePath(installLocation, paths.GetSpecialPath(MirusPaths.SpecialPath.InstalledPluginsRoot))
                && !Directory.EnumerateFileSystemEntries(installLocation).Any())
            {
                installLocation.Delete();
            }
        }

        private static void UninstallSingle(MirusPluginPackage package, bool removeBundle)
        {
            var manifest = package.Manifest;
            // Plugin files go first, then the manifest at the install path.
            RemoveInstalledFiles(manifest, package._currentPaths);
            new FilePath(PluginManifestHelper.GetInstallPath(manifest, package._currentPaths)).TryDelete();

            // A package opened from the installed location is the one a repair reinstalls from, so it stays.
            var installedPackage = new FilePath(package.InstalledPackageLocation);
            // With no FilePath the comparison is skipped and the copy is deleted. With
            // removeBundle false the copy is kept in every case.
            if (removeBundle && (string.IsNullOrEmpty(package.FilePath) || !DorneBex.Core.IO.FilePath.IsSamePath(installedPackage, new FilePath(package.FilePath))))
                installedPackage.TryDelete();

            package.Installed = false;
            package._logger.LogInformation("Uninstalled plugin {Plugin}", manifest.PluginName);
        }

        #endregion
    }
}
