using System;
using System.IO;
using System.Reflection;
using DorneBex.Core.IO;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta;

/// <summary>
/// Contains properties to retrieve system-specific file paths where the main applications data and 
/// resources are stored.
/// </summary>
public class MirusPaths
{
    /// <summary>
    /// Controls whether GetSpecialPath creates folders on disk or just returns the path.
    /// </summary>
    public enum MissingPathStrategy
    {
        Ignore,
        AutoCreate,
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
        UserMaps,
        UserPictures,
        // Names the plugin host (ELBELIA.Plugins) reads these folders under.
        WorkspacePlugins = Plugins,
        ManifestPlugins = PluginManifests,
        BuiltinManifests = PluginManifests,
        Configuration = Config,
        ApplicationLogs = Logs,
        // Names the plugin manager (ELBELIA.PluginManager.Core) reads them under: installed manifests and packages where the host reads
        // manifests, plugin files where the host reads plugins.
        PluginsDirectory = PluginManifests,
        InstalledPackagesRoot = PluginManifests,
        InstalledPluginsRoot = Plugins
    }
    
    private const string AllaLixDirectoryName = "AllaLix";
    
    /// <summary>
    /// The major version comes from this assembly, so bumping the major version moves Current to a
    /// new MirusN folder.
    /// </summary>
    internal static readonly Lazy<int> DefaultMajorVersion = new(static () => typeof(MirusPaths).Assembly.GetMajorMinorVersion().Major);
    /// <summary>
    /// Current is the only instance that creates missing folders, e.g. version 9 gives &lt;system
    /// drive&gt;\AllaLix\Mirus9 and &lt;local app data&gt;\AllaLix\Mirus9.
    /// </summary>
    private static readonly Lazy<MirusPaths> LazyCurrent = new(static () => new MirusPaths(AllaLixDataRoot.Combine($"Mirus{DefaultMajorVersion.Value}"), UserDataRoot.Combine($"Mirus{DefaultMajorVersion.Value}"), MissingPathStrategy.AutoCreate));
    /// <summary>
    /// Both the new and legacy extensions are offered, with the DataSync one listed first.
    /// </summary>
    private static readonly Lazy<DorneBex.Core.IO.FilePickerFilter> MapProjectFileFilter = new(static () => new DorneBex.Core.IO.FilePickerFilter(Resource.MirusPaths_MirusPaths_Map_Project_File, [MapFileDataSyncExtension, MapFileExtension], DorneBex.Core.IO.FilePickerFilter.CombineMimeTypes(["application/vnd.sqlite3"], DorneBex.Core.IO.FilePickerFilter.Binary)));
    private static readonly Lazy<DorneBex.Core.IO.FilePickerFilter> DataSyncMapProjectFileFilter = new(static () => new DorneBex.Core.IO.FilePickerFilter(Resource.MirusPaths_MirusPaths_Map_Project_File, [MapFileDataSyncExtension], DorneBex.Core.IO.FilePickerFilter.CombineMimeTypes(["application/vnd.sqlite3"], DorneBex.Core.IO.FilePickerFilter.Binary)));
    private static readonly Lazy<DorneBex.Core.IO.FilePickerFilter> LegacyMapProjectFileFilter = new(static () => new DorneBex.Core.IO.FilePickerFilter(Resource.MirusPaths_MirusPaths_Map_Project_File, [MapFileExtension], DorneBex.Core.IO.FilePickerFilter.CombineMimeTypes(["application/vnd.sqlite3"], DorneBex.Core.IO.FilePickerFilter.Binary)));
    
    /// <summary>
    /// With major version 1 this asks for version 0, so GetPathsForMajorVersion throws when
    /// Previous is first read.
    /// </summary>
    private static readonly Lazy<MirusPaths> LazyPrevious = new(static () => GetPathsForMajorVersion(DefaultMajorVersion.Value - 1));
    public static readonly DirectoryPath UserDataRoot = new DirectoryPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).Combine(AllaLixDirectoryName);
    /// <summary>
    /// Shared data lives at the root of the drive holding the system directory, not in a per-user
    /// profile. A MIRUS_DATA_ROOT environment setting, when present, stands in for that drive root (tests point it
    /// at a folder of their own).
    /// </summary>
    public static readonly DirectoryPath AllaLixDataRoot = new DirectoryPath(Environment.GetEnvironmentVariable("MIRUS_DATA_ROOT") ?? Path.GetPathRoot(Environment.SystemDirectory)!).Combine(AllaLixDirectoryName);
    
    private readonly MissingPathStrategy _missingPathStrategy;

    public MirusPaths(DirectoryPath rootDirectory, DirectoryPath userDirectory, MissingPathStrategy missingPathStrategy)
    {
        _missingPathStrategy = missingPathStrategy;
        ApplicationDataRoot = rootDirectory;
        UserDirectory = userDirectory;
    }

    /// <summary>
    /// Common application data root path.
    /// </summary>
    public DirectoryPath ApplicationDataRoot { get; }
    
    public DirectoryPath UserDirectory { get; }
    
    public static MirusPaths Current => LazyCurrent.Value;
    public static MirusPaths Previous => LazyPrevious.Value;

    /// <summary>
    /// Builds read-only paths for an older install. Folders are never created, so callers must
    /// check that they exist.
    /// </summary>
    public static MirusPaths GetPathsForMajorVersion(int majorVersion)
    {
        if (majorVersion <= 0 || majorVersion > DefaultMajorVersion.Value)
        {
            throw new ArgumentException($"The major version must be between 1 and {DefaultMajorVersion.Value} inclusive");
        }
        
        // From version 5 on, each major version has its own MirusN folder. Versions 1 to 4 all
        // share one plain "Mirus" folder.
        if (majorVersion >= 5)
        {
            return new MirusPaths(AllaLixDataRoot.Combine($"Mirus{majorVersion}"), UserDataRoot.Combine($"Mirus{majorVersion}"), MissingPathStrategy.Ignore);
        }

        return new MirusPaths(AllaLixDataRoot.Combine("Mirus"), UserDataRoot.Combine("Mirus"), MissingPathStrategy.Ignore);
    }

    /// <summary>
    /// Ensures that we have a hidden directory.
    /// </summary>
    /// <param name="directory">The directory to check.</param>
    /// <returns>A guaranteed hidden directory path.</returns>
    private static DirectoryPath EnsureHidden(DirectoryPath directory)
    {
        // CreateDirectory makes the folder if it's missing and does nothing if it exists, so this
        // is safe to call on every lookup.
        var dirInfo = Directory.CreateDirectory(directory);

        // The Hidden flag is OR'd into the existing attributes so the folder's other attributes
        // stay as they are.
        if (!dirInfo.Attributes.HasFlag(FileAttributes.Hidden))
        {
            dirInfo.Attributes |= FileAttributes.Hidden;
        }

        return directory;
    }

    /// <summary>
    /// With AutoCreate, the folder is created on each call, and the plugin manifest and system
    /// folders are also hidden.
    /// </summary>
    private static DirectoryPath PreparePath(DirectoryPath directory, SpecialPath specialPath, MissingPathStrategy strategy)
    {
        if (strategy == MissingPathStrategy.Ignore)
        {
            return directory;
        }
        // The manifest folder sits inside Plugins, so creating it also creates Plugins, and only
        // the manifest folder is hidden.
        return specialPath is SpecialPath.PluginManifests or SpecialPath.System ? EnsureHidden(directory.Touch()) : directory.Touch();
    }

    public DirectoryPath GetSpecialPath(SpecialPath specialPath)
    {
        // An enum value not handled here throws, so a new SpecialPath member needs its own case.
        return specialPath switch 
        { 
            SpecialPath.Backups => PreparePath(ApplicationDataRoot.Combine("Backups"), specialPath, _missingPathStrategy),
            SpecialPath.Config => PreparePath(ApplicationDataRoot.Combine("Config"), specialPath, _missingPathStrategy),
            SpecialPath.Devices => PreparePath(ApplicationDataRoot.Combine("Devices"), specialPath, _missingPathStrategy),
            SpecialPath.Logs => PreparePath(ApplicationDataRoot.Combine("Logs"), specialPath, _missingPathStrategy),
            SpecialPath.Maps => PreparePath(ApplicationDataRoot.Combine("Maps"), specialPath, _missingPathStrategy),
            SpecialPath.Plugins => PreparePath(ApplicationDataRoot.Combine("Plugins"), specialPath, _missingPathStrategy),
            SpecialPath.PluginManifests => PreparePath(ApplicationDataRoot.Combine("Plugins/.plugins"), specialPath, _missingPathStrategy),
            SpecialPath.System => PreparePath(ApplicationDataRoot.Combine("System"), specialPath, _missingPathStrategy),
            SpecialPath.Imports => PreparePath(ApplicationDataRoot.Combine("Imports"), specialPath, _missingPathStrategy),
            SpecialPath.Exports => PreparePath(ApplicationDataRoot.Combine("Exports"), specialPath, _missingPathStrategy),
            SpecialPath.User => PreparePath(UserDirectory, specialPath, _missingPathStrategy),
            SpecialPath.UserSettings => PreparePath(UserDirectory.Combine("Settings"), specialPath, _missingPathStrategy),
            SpecialPath.UserMaps => PreparePath(UserDirectory.Combine("Maps"), specialPath, _missingPathStrategy),
            SpecialPath.UserPictures => new DirectoryPath(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            _ => throw new ArgumentOutOfRangeException(nameof(specialPath), specialPath, null) 
        };
    }

    public const string MapFileExtension = ".hmf";
    public static DorneBex.Core.IO.FilePickerFilter MapProjectFile => MapProjectFileFilter.Value;
    
    public const string MapFileDataSyncExtension = ".hmdb";
    
    /// <summary>
    /// Gets the file filter corresponding to a map file that is using the current datasync schema.
    /// </summary>
    public static DorneBex.Core.IO.FilePickerFilter DataSyncMapProjectFile => DataSyncMapProjectFileFilter.Value;

    /// <summary>
    /// Gets the file filter corresponding to a single map file that uses the legacy Mirus8-era map
    /// file format.
    /// </summary>
    public static DorneBex.Core.IO.FilePickerFilter LegacyMapProjectFile => LegacyMapProjectFileFilter.Value;
}
