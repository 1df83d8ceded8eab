/*
 * Builds versioned folder layouts from two roots. Current describes the running assembly's major
 * version and creates folders on demand, while GetPathsForMajorVersion and Previous describe other
 * versions and only compute paths. GetSpecialPath picks a subfolder for a SpecialPath, and
 * PreparePath uses the instance's strategy to decide whether to create that folder and whether to
 * hide it.
 */
using System;
using System.IO;
using System.Reflection;
using DorneBex.Core.IO;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Versioned folder layout. Machine data lives under a AllaLix folder at the system drive root,
/// and user data under the local application data folder.
/// </summary>
internal class MirusPaths
{
    private const string AllaLixDirectoryName = "AllaLix";

    /// <summary>
    /// Taken from this assembly's version, so a build with major 6 gives Mirus6 folders and a
    /// Previous of 5.
    /// </summary>
    internal static readonly Lazy<int> DefaultMajorVersion = new Lazy<int>(() =>
        typeof(MirusPaths).Assembly.GetMajorMinorVersion().Major);

    /// <summary>
    /// The factory runs on the first read of Current, after the static root fields below are set,
    /// so declaring them later is harmless.
    /// </summary>
    private static readonly Lazy<MirusPaths> LazyCurrent = new Lazy<MirusPaths>(() =>
        new MirusPaths(AllaLixDataRoot.Combine($"Mirus{DefaultMajorVersion.Value}"),
            UserDataRoot.Combine($"Mirus{DefaultMajorVersion.Value}"), MissingPathStrategy.AutoCreate));

    /// <summary>
    /// Throws ArgumentException on first read when the assembly's major version is 1, since 0 is
    /// out of range.
    /// </summary>
    private static readonly Lazy<MirusPaths> LazyPrevious =
        new Lazy<MirusPaths>(() => GetPathsForMajorVersion(DefaultMajorVersion.Value - 1));

    public static readonly DirectoryPath UserDataRoot =
        new DirectoryPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            .Combine(AllaLixDirectoryName);

    /// <summary>
    /// Path.GetPathRoot of the system directory gives the drive root, so on Windows this is
    /// typically C:\AllaLix.
    /// </summary>
    public static readonly DirectoryPath AllaLixDataRoot =
        new DirectoryPath(Path.GetPathRoot(Environment.SystemDirectory))
            .Combine(AllaLixDirectoryName);

    /// <summary>
    /// Checked on every GetSpecialPath call, so preparation is repeated on each request rather than
    /// cached.
    /// </summary>
    private readonly MissingPathStrategy _missingPathStrategy;

    public MirusPaths(DirectoryPath rootDirectory, DirectoryPath userDirectory,
        MissingPathStrategy missingPathStrategy)
    {
        _missingPathStrategy = missingPathStrategy;
        ApplicationDataRoot = rootDirectory;
        UserDirectory = userDirectory;
    }

    public DirectoryPath ApplicationDataRoot { get; }

    public DirectoryPath UserDirectory { get; }

    public static MirusPaths Current => LazyCurrent.Value;

    public static MirusPaths Previous => LazyPrevious.Value;

    public static MirusPaths GetPathsForMajorVersion(int majorVersion)
    {
        // Accepts 1 through the current major version; with major 6, both 0 and 7 throw.
        if (majorVersion <= 0 || majorVersion > DefaultMajorVersion.Value)
        {
            throw new ArgumentException(
                $"The major version must be between 1 and {DefaultMajorVersion.Value} inclusive");
        }

        // Starting at Mirus 5.x paths were appended with the major version
        if (majorVersion >= 5)
        {
            return new MirusPaths(AllaLixDataRoot.Combine($"Mirus{majorVersion}"),
                UserDataRoot.Combine($"Mirus{majorVersion}"), MissingPathStrategy.Ignore);
        }

        // Versions 1 to 4 share the unversioned Mirus folders, so versions 3 and 4 resolve to
        // identical paths.
        return new MirusPaths(AllaLixDataRoot.Combine("Mirus"), UserDataRoot.Combine("Mirus"),
            MissingPathStrategy.Ignore);
    }

    private static DirectoryPath EnsureHidden(DirectoryPath directory)
    {
        // CreateDirectory returns the info of an existing folder, so this also works on folders
        // that are already there; OR-ing in Hidden keeps the folder's other attribute flags.
        var info = Directory.CreateDirectory(directory);
        if (!info.Attributes.HasFlag(FileAttributes.Hidden))
        {
            info.Attributes = info.Attributes | FileAttributes.Hidden;
        }

        return directory;
    }

    private static DirectoryPath PreparePath(DirectoryPath directory, SpecialPath specialPath,
        MissingPathStrategy strategy)
    {
        // Returning the computed path unchanged lets layouts for other versions be read without
        // changing anything on disk.
        if (strategy == MissingPathStrategy.Ignore)
        {
            return directory;
        }

        // Under AutoCreate every folder is touched, and only PluginManifests and System are also
        // made hidden.
        return specialPath is SpecialPath.PluginManifests or SpecialPath.System
            ? EnsureHidden(directory.Touch())
            : directory.Touch();
    }

    public DirectoryPath GetSpecialPath(SpecialPath specialPath)
    {
        // User folders come from UserDirectory and all others from ApplicationDataRoot, with
        // PluginManifests nested inside Plugins. A value outside the enum, such as a cast integer,
        // reaches the default arm and throws.
        return specialPath switch
        {
            SpecialPath.Backups => PreparePath(ApplicationDataRoot.Combine("Backups"), specialPath,
                _missingPathStrategy),
            SpecialPath.Config => PreparePath(ApplicationDataRoot.Combine("Config"), specialPath, _missingPathStrategy),
            SpecialPath.Devices => PreparePath(ApplicationDataRoot.Combine("Devices"), specialPath,
                _missingPathStrategy),
            SpecialPath.Logs => PreparePath(ApplicationDataRoot.Combine("Logs"), specialPath, _missingPathStrategy),
            SpecialPath.Maps => PreparePath(ApplicationDataRoot.Combine("Maps"), specialPath, _missingPathStrategy),
            SpecialPath.Plugins => PreparePath(ApplicationDataRoot.Combine("Plugins"), specialPath,
                _missingPathStrategy),
            SpecialPath.PluginManifests => PreparePath(ApplicationDataRoot.Combine("Plugins/.plugins"), specialPath,
                _missingPathStrategy),
            SpecialPath.System => PreparePath(ApplicationDataRoot.Combine("System"), specialPath, _missingPathStrategy),
            SpecialPath.Imports => PreparePath(ApplicationDataRoot.Combine("Imports"), specialPath,
                _missingPathStrategy),
            SpecialPath.Exports => PreparePath(ApplicationDataRoot.Combine("Exports"), specialPath,
                _missingPathStrategy),
            SpecialPath.User => PreparePath(UserDirectory, specialPath, _missingPathStrategy),
            SpecialPath.UserSettings => PreparePath(UserDirectory.Combine("Settings"), specialPath,
                _missingPathStrategy),
            SpecialPath.UserMaps => PreparePath(UserDirectory.Combine("Maps"), specialPath, _missingPathStrategy),
            _ => throw new ArgumentOutOfRangeException(nameof(specialPath), specialPath, null)
        };
    }

    public enum MissingPathStrategy
    {
        Ignore,
        AutoCreate
    }

    public enum SpecialPath
    {
        Backups,
        Config,
        Devices,
        Logs,
        Maps,
        Imports,
        Exports,
        Plugins,
        PluginManifests,
        System,
        User,
        UserSettings,
        UserMaps
    }
}
