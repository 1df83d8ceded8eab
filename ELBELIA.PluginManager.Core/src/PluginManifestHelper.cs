using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager.ViewModels;
using DorneBex.Core;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;

namespace ELBELIA.PluginManager;

/// <summary>
/// A helper class for managing uninstalled plugins.
/// </summary>
[Injectable<IManifestHelper>(InjectAs.Singleton)]
public partial class PluginManifestHelper : IManifestHelper
{
    /// <summary>The name of the subdirectory where uninstalled plugins are located.</summary>
    public const string UninstalledPluginsDirectoryName = "Uninstalled";

    /// <summary>The ALTA Paths.</summary>
    private readonly MirusPaths _paths;

    /// <summary>The plugin manager logger instance.</summary>
    private readonly ILogger _logger;

    /// <summary>Initializes a new instance of the <see cref="PluginManifestHelper" /> class.</summary>
    /// <param name="paths">The ALTA paths.</param>
    /// <param name="logger">The plugin manager logger.</param>
    public PluginManifestHelper(MirusPaths paths, ILogger<PluginManifestHelper> logger)
    {
        // Paths are stored without a null check, unlike the logger; every path helper dereferences
        // them, so a null here fails only on first use.
        _paths = paths;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    void IManifestHelper.Uninstall(PluginManifest manifest)
    {
        // The injected logger is typed ILogger<PluginManifestHelper>, so this cast succeeds; a
        // logger of another type would reach the static overload as null.
        Uninstall(manifest, _paths, _logger as ILogger<PluginManifestHelper>, null);
    }

    /// <inheritdoc />
    IEnumerable<PluginManifest> IManifestHelper.GetInstalledManifests()
    {
        return GetInstalledManifests(_paths, _logger as ILogger<PluginManifestHelper>);
    }

    /// <inheritdoc />
    IEnumerable<(PluginManifest Manifest, string PluginPackagePath)> IManifestHelper.GetUninstalledManifests()
    {
        return GetUninstalledManifests(_paths, _logger as ILogger<PluginManifestHelper>);
    }

    /// <summary>Removes the installed and uninstalled paths when the manifest had a PluginPackagePath in the uninstalled cache.</summary>
    /// <param name="manifest">The manifest.</param>
    /// <param name="paths">The paths.</param>
    public static void CleanupUninstallPath(PluginManifest manifest, MirusPaths paths)
    {
        var uninstallDirectory = GetUninstallDirectory(manifest, paths);
        var uninstallPath      = GetUninstallPath(manifest, uninstallDirectory);
        // Nothing is removed unless the manifest copy exists in the uninstall directory, so
        // calling this for a plugin that was never uninstalled is a no-op.
        if (!Path.Exists(uninstallPath))
        {
            return;
        }

        File.Delete(uninstallPath);

        // Check for only uninstalled MPK (e.g. zip file)
        var uninstalledPackageFiles = uninstallDirectory.GetFiles($"*{MirusPluginPackage.Extension}");
        if (uninstalledPackageFiles.Count == 1)
        {
            File.Delete(uninstalledPackageFiles.Single());
        }

        // Check for only likely image file
        HashSet<string> imageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp"];
        // The extension match is case-sensitive, so ".PNG" is not counted; the query re-enumerates
        // the directory on each of Count and Single.
        var             potentialImages  = uninstallDirectory.GetFiles().Where(filePath => imageExtensions.Contains(Path.GetExtension(filePath)));
        // As with packages, only a single unambiguous image is removed; two or more images are all
        // left in place.
        if (potentialImages.Count() == 1)
        {
            File.Delete(potentialImages.Single());
        }

        // The directory is removed only once empty, so any unrecognised leftover file keeps it,
        // and an empty directory never throws here.
        if (!Directory.EnumerateFileSystemEntries(uninstallDirectory).Any())
        {
            uninstallDirectory.Delete();
        }
    }

    /// <summary>Reads the manifests of the installed plugins (the <c>*.json</c> files directly in the plugins directory).</summary>
    /// <param name="paths">The paths.</param>
    /// <param name="logger">The logger; a manifest that cannot be read is logged and skipped.</param>
    /// <returns>The installed manifests, each with its <see cref="PluginManifest.Path" /> set.</returns>
    public static IList<PluginManifest> GetInstalledManifests(MirusPaths paths, ILogger<PluginManifestHelper>? logger)
    {
        var manifests = new List<PluginManifest>();
        foreach (var manifestFile in paths.GetSpecialPath(MirusPaths.SpecialPath.PluginsDirectory).GetFiles($"*{PluginManifest.Extension}"))
        {
            try
            {
                manifests.Add(PluginManifest.FromFile(manifestFile));
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Skipping unreadable plugin manifest {Path}", manifestFile);
            }
        }

        return manifests;
    }

    /// <summary>Reads the manifests kept in the uninstall directories, each with the package it can be reinstalled from.</summary>
    /// <param name="paths">The paths.</param>
    /// <param name="logger">The logger; a manifest that cannot be read is logged and skipped.</param>
    /// <returns>The uninstalled manifests and their package paths (null when no package was kept).</returns>
    public static IEnumerable<(PluginManifest Manifest, string PluginPackagePath)> GetUninstalledManifests(MirusPaths paths, ILogger<PluginManifestHelper>? logger)
    {
        var uninstalled = new List<(PluginManifest Manifest, string PluginPackagePath)>();
        var uninstalledRoot = paths.GetSpecialPath(MirusPaths.SpecialPath.PluginsDirectory).Combine(UninstalledPluginsDirectoryName);
        foreach (var directory in uninstalledRoot.GetDirectories())
        {
            var uninstallDirectory = new DirectoryPath(directory);
            foreach (var manifestFile in uninstallDirectory.GetFiles($"*{PluginManifest.Extension}"))
            {
                try
                {
                    var manifest = PluginManifest.FromFile(manifestFile);
                    var packageFile = uninstallDirectory.GetFiles($"*{MirusPluginPackage.Extension}").FirstOrDefault();
                    uninstalled.Add((manifest, packageFile));
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Skipping unreadable uninstalled plugin manifest {Path}", manifestFile);
                }
            }
        }

        return uninstalled;
    }

    /// <summary>
    /// Uninstalls a plugin: its manifest, its installed package and its image are kept in its uninstall directory (so it can
    /// be listed and reinstalled), then its installed files, manifest and package are removed.
    /// </summary>
    /// <param name="manifest">The manifest of the installed plugin.</param>
    /// <param name="paths">The paths.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="imageSource">The image shown for the plugin, kept with it when it is a file.</param>
    public static void Uninstall(PluginManifest manifest, MirusPaths paths, ILogger<PluginManifestHelper>? logger, string? imageSource)
    {
        var uninstallDirectory = GetUninstallDirectory(manifest, paths).Touch();

        var installedPackage = new FilePath(MirusPluginPackage.GetInstalledPackagePath(manifest, paths));
        if (installedPackage.Exists)
        {
            installedPackage.MoveTo(uninstallDirectory);
        }

        if (!string.IsNullOrWhiteSpace(imageSource) && File.Exists(imageSource))
        {
            new FilePath(imageSource).CopyTo(uninstallDirectory, true);
        }

        manifest.Save(GetUninstallPath(manifest, uninstallDirectory));

        MirusPluginPackage.RemoveInstalledFiles(manifest, paths);
        new FilePath(GetInstallPath(manifest, paths)).TryDelete();
        logger?.LogInformation("Uninstalled plugin {Token}", manifest.PluginToken);
    }

    /// <summary>Gets the installed plugin path to which the given manifest is saved.</summary>
    /// <param name="manifest">The manifest.</param>
    /// <param name="paths">The paths.</param>
    /// <returns>The installed path.</returns>
    public static string GetInstallPath(PluginManifest manifest, MirusPaths paths)
    {
        return paths.GetSpecialPath(MirusPaths.SpecialPath.PluginsDirectory).CombineWithFilePath(manifest.GetFileNameWithExtension());
    }

    /// <summary>Gets the uninstall directory in which the given manifest is saved.</summary>
    /// <param name="manifest">The manifest.</param>
    /// <param name="paths">The paths.</param>
    /// <returns>The uninstall directory.</returns>
    public static DirectoryPath GetUninstallDirectory(PluginManifest manifest, MirusPaths paths)
    {
        // The folder name comes from the last word run of RelativeInstallPath, falling back to
        // PluginName when that path is blank or yields nothing.
        return paths.GetSpecialPath(MirusPaths.SpecialPath.PluginsDirectory)
                    .Combine(UninstalledPluginsDirectoryName)
                    .Combine(ExtractUninstalledPluginDirectoryName(manifest.RelativeInstallPath) ?? manifest.PluginName);
    }

    /// <summary>Gets the uninstall path to which the given manifest is saved.</summary>
    /// <param name="manifest">The manifest.</param>
    /// <param name="uninstallDirectory">The uninstall directory.</param>
    /// <returns>The uninstall path.</returns>
    public static FilePath GetUninstallPath(PluginManifest manifest, DirectoryPath uninstallDirectory)
    {
        return uninstallDirectory.CombineWithFilePath(manifest.GetFileNameWithExtension());
    }

    /// <summary>Gets the uninstall path to which the given manifest is saved.</summary>
    /// <param name="manifest">The manifest.</param>
    /// <param name="paths">The paths.</param>
    /// <returns>The uninstall path.</returns>
    public static FilePath GetUninstallPath(PluginManifest manifest, MirusPaths paths)
    {
        return GetUninstallDirectory(manifest, paths).CombineWithFilePath(manifest.GetFileNameWithExtension());
    }

    /// <summary>Extracts the uninstalled plugin directory name from the relative install path.</summary>
    /// <param name="relativeInstallPath">The relative install path.</param>
    /// <returns>The uninstalled plugin directory name or null if the relative install path is invalid.</returns>
    private static string? ExtractUninstalledPluginDirectoryName(string? relativeInstallPath)
    {
        if (string.IsNullOrWhiteSpace(relativeInstallPath))
        {
            return null;
        }

        // The pattern anchors at the end, so "Plugins\My Plugin" gives "My Plugin", while a
        // trailing separator, as in "Plugins\Foo\", gives no match and null.
        var match = ExtractUninstalledPluginDirectoryNameRegex()
           .Match(relativeInstallPath);

        if (!match.Success)
        {
            return null;
        }

        // A match made only of spaces is treated as no name, so the caller falls back to
        // PluginName.
        var directoryName = match.Groups[1].Value;
        return string.IsNullOrWhiteSpace(directoryName)
            ? null
            : directoryName;
    }

    /// <summary>Generated regular expression for extracting uninstalled plugin directory name from the relative install path.</summary>
    /// <remarks>Equals: "([ \w]+)$"</remarks>
    /// <returns>A regular expression instance.</returns>
    [GeneratedRegex(@"([ \w]+)$")]
    private static partial Regex ExtractUninstalledPluginDirectoryNameRegex();
}
