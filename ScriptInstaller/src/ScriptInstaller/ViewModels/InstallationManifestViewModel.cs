/*
 * Plans and performs copying one extracted package into the Config special path, split into
 * conditional action files and all other config files. The constructor scans the source directory
 * once and caches relative file lists. PreviewInstall turns those lists into source/target pairs
 * with an overwrite flag, FormatInstallResults renders the pairs for a confirmation prompt, and
 * Install recomputes them, backs up each file it will replace, then copies. Installed state is
 * judged by a copy of the manifest placed beside each installed group and compared by UniqueName.
 * Passing the same backupTimeString to FormatInstallResults and Install makes the shown backup
 * folders the ones used.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using ELBELIA.Alta;

using DorneBex.Core;
using DorneBex.Core.IO;

using Newtonsoft.Json;

using ScriptInstaller.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ScriptInstaller.ViewModels;

public partial class InstallationManifestViewModel : ObservableObject
{
    /// <summary>
    /// One planned copy: Source is relative to SourceInstallDirectory, Target is absolute, and
    /// IsOverwrite records whether Target existed when the plan was built.
    /// </summary>
    public class InstallResult
    {
        public InstallResult(string source, string target, bool isOverwrite)
        {
            Source = source;
            Target = target;
            IsOverwrite = isOverwrite;
        }

        public bool IsOverwrite
        {
            get;
            set;
        }

        public string Source
        {
            get;
            set;
        }

        public string Target
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Only the top-level files of this source subfolder are taken as conditional actions, and they
    /// install flat, by file name, into the conditional action location.
    /// </summary>
    private const string ConditionalActionsSourceInstallDirectory = "ConditionalActions";

    /// <summary>
    /// A copy of this file at the package root is left out of the config list and copied separately
    /// by Install, where it serves as the installed marker.
    /// </summary>
    public const string ManifestFileName = "ScriptInstallerUtilityManifest.json";

    private readonly MirusPaths _mirusPaths;

    private readonly InstallationManifestModel _model;

    private readonly string[] _sourceConditionalActionFiles;

    private readonly string[] _sourceConfigFiles;

    private readonly bool _sourceHasConditionalActions;

    private readonly bool _sourceHasConfigs;

    [ObservableProperty]
    private bool _isInstalled;

    /// <summary>
    /// Lazy, so the Config special path is only looked up for conditional actions when a target or
    /// backup path is first needed. The constructor's UpdateIsInstalled only reaches it when the
    /// source has conditional actions.
    /// </summary>
    private readonly Lazy<DirectoryPath> _conditionalActionInstallLocation;

    public InstallationManifestViewModel(MirusPaths mirusPaths, InstallationManifestModel model, string sourceInstallDirectory)
    {
        _mirusPaths = mirusPaths ?? throw new ArgumentNullException(nameof(mirusPaths));
        _model = model ?? throw new ArgumentNullException(nameof(model));

        _conditionalActionInstallLocation = new Lazy<DirectoryPath>(() => mirusPaths.GetSpecialPath(MirusPaths.SpecialPath.Config).Combine("ConditionalAction\\Conditions"));

        SourceInstallDirectory = sourceInstallDirectory;

        // Built first because GetSourceConfigFiles needs this list to keep conditional actions out
        // of the config files.
        _sourceConditionalActionFiles = GetSourceConditionalActionsFiles(SourceInstallDirectory);
        _sourceHasConditionalActions = _sourceConditionalActionFiles.Length > 0;

        // The exclusion compares relative names, so this must strip the same prefix as the
        // conditional action list. That holds when SourceInstallDirectory is already a full path.
        _sourceConfigFiles = GetSourceConfigFiles(Path.GetFullPath(SourceInstallDirectory), _sourceConditionalActionFiles);
        _sourceHasConfigs = _sourceConfigFiles.Length > 0;

        // Fixed at construction: a package holding only its manifest has no files and is never
        // reported as installed.
        HasFiles = _sourceHasConditionalActions || _sourceHasConfigs;

        UpdateIsInstalled();
    }

    public string Description => _model.Description;

    public bool HasFiles
    {
        get;
    }

    public string Name => _model.Name;

    public string SourceInstallDirectory
    {
        get;
    }

    /// <summary>
    /// Recomputed on every read from the Config special path and the manifest's
    /// ConfigurationDirectoryName.
    /// </summary>
    public string TargetInstallDirectory => _mirusPaths.GetSpecialPath(MirusPaths.SpecialPath.Config).Combine(_model.ConfigurationDirectoryName);

    public string UniqueName => _model.UniqueName;

    /// <summary>
    /// Makes paths relative by cutting the source directory's length off the front, then the
    /// leading separator. For example, with source X\pkg the file X\pkg\ConditionalActions\a.xml
    /// becomes ConditionalActions\a.xml. A missing folder gives an empty array.
    /// </summary>
    private static string[] GetSourceConditionalActionsFiles(string sourceInstallDirectory)
    {
        string conditionalActionsDirectory = Path.Combine(sourceInstallDirectory, ConditionalActionsSourceInstallDirectory);
        if (!Directory.Exists(conditionalActionsDirectory))
        {
            return Array.Empty<string>();
        }

        return Directory.EnumerateFiles(conditionalActionsDirectory).Select(file => file.Remove(0, sourceInstallDirectory.Length).TrimStart(Path.DirectorySeparatorChar)).ToArray();
    }

    /// <summary>
    /// Walks the whole tree recursively and returns relative paths, dropping the root manifest and
    /// any path already in the conditional action list. An empty tree gives an empty array, and a
    /// missing directory makes EnumerateFiles throw.
    /// </summary>
    private static string[] GetSourceConfigFiles(string sourceInstallDirectory, string[] conditionalActionFilePaths)
    {
        return Directory.EnumerateFiles(sourceInstallDirectory, "*", SearchOption.AllDirectories)
            .Select(file => file.Remove(0, sourceInstallDirectory.Length).TrimStart(Path.DirectorySeparatorChar))
            .Where(file => file != ManifestFileName && !conditionalActionFilePaths.Contains(file))
            .ToArray();
    }

    /// <summary>
    /// Groups planned copies by whether Target lies under the conditional action location.
    /// Conditional actions are listed by bare file name and config files by relative path. Each
    /// group then lists its overwritten files under the backup folder Install uses for the same
    /// time string. Counts pick the plural, so 1 prints "file" and 3 prints "files". An empty list
    /// returns an empty string.
    /// </summary>
    public string FormatInstallResults(List<InstallResult> results, string backupTimeString)
    {
        StringBuilder sb = new StringBuilder();

        List<string> configFiles = new List<string>();
        List<string> existingConfigFiles = new List<string>();
        List<string> conditionalActionFiles = new List<string>();
        List<string> existingConditionalActions = new List<string>();

        foreach (InstallResult result in results)
        {
            // A plain prefix check picks the group, so this relies on TargetInstallDirectory not
            // lying under the conditional action location.
            if (result.Target.StartsWith(_conditionalActionInstallLocation.Value))
            {
                string conditionalActionFile = Path.GetFileName(result.Source);
                conditionalActionFiles.Add(conditionalActionFile);

                if (result.IsOverwrite)
                {
                    existingConditionalActions.Add(conditionalActionFile);
                }
            }
            else
            {
                configFiles.Add(result.Source);

                if (result.IsOverwrite)
                {
                    existingConfigFiles.Add(result.Source);
                }
            }
        }

        if (configFiles.Count > 0)
        {
            sb.AppendLine($"{configFiles.Count} file{(configFiles.Count > 1 ? "s" : "")} to copy to");
            sb.AppendLine(TargetInstallDirectory);
            foreach (string configFile in configFiles)
            {
                sb.AppendLine($"- {configFile}");
            }

            if (existingConfigFiles.Count > 0)
            {
                sb.AppendLine($"{existingConfigFiles.Count} existing file{(existingConfigFiles.Count > 1 ? "s" : "")} to be backed up to");
                sb.AppendLine(GetConfigBackupPath(backupTimeString));
                foreach (string existingConfigFile in existingConfigFiles)
                {
                    sb.AppendLine($"- {existingConfigFile}");
                }
            }
        }

        if (conditionalActionFiles.Count > 0)
        {
            sb.AppendLine($"{conditionalActionFiles.Count} conditional action{(conditionalActionFiles.Count > 1 ? "s" : "")} to copy to");
            sb.AppendLine(_conditionalActionInstallLocation.Value);
            foreach (string conditionalActionFile in conditionalActionFiles)
            {
                sb.AppendLine($"- {conditionalActionFile}");
            }

            if (existingConditionalActions.Count > 0)
            {
                sb.AppendLine($"{existingConditionalActions.Count} existing conditional action{(existingConditionalActions.Count > 1 ? "s" : "")} to be backed up to");
                sb.AppendLine(GetConditionalActionBackupPath(backupTimeString));
                foreach (string existingConditionalAction in existingConditionalActions)
                {
                    sb.AppendLine($"- {existingConditionalAction}");
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds a fresh plan rather than reusing the previewed one, so overwrite flags reflect the
    /// disk at install time. An exception stops the loop and leaves earlier files already copied
    /// and backed up.
    /// </summary>
    public void Install(string backupTimeString)
    {
        string backupPathConditionalActions = GetConditionalActionBackupPath(backupTimeString);
        string backupPathConfigs = GetConfigBackupPath(backupTimeString);

        var installResults = PreviewInstall();
        foreach (InstallResult installResult in installResults)
        {
            string sourcePath = Path.Combine(SourceInstallDirectory, installResult.Source);

            if (installResult.IsOverwrite)
            {
                bool isConditionalAction = installResult.Target.StartsWith(_conditionalActionInstallLocation.Value);
                // Conditional actions back up flat by file name, while config files keep their
                // relative path, so sub\b.cfg goes to Backups\<time>\sub\b.cfg. The backup copy
                // does not overwrite, so a file already at backupPath, for example from a second
                // install within the same second, throws before the target is replaced.
                string backupPath = isConditionalAction ? Path.Combine(backupPathConditionalActions, Path.GetFileName(installResult.Source)) : Path.Combine(backupPathConfigs, installResult.Source);

                // Create the backup
                CreateDestDirectoryAndCopy(installResult.Target, backupPath);
            }

            // Copy the file to its target installation directory
            CreateDestDirectoryAndCopy(sourcePath, installResult.Target, overwrite: true);
        }

        // Copy the manifest file
        string sourceManifestFilePath = Path.Combine(SourceInstallDirectory, ManifestFileName);
        // The manifest copies are written only after every file has copied, and only to the
        // locations this package uses. They are what IsConditionalActionInstalled and
        // IsConfigInstalled look for.
        if (_sourceHasConditionalActions)
        {
            string targetManifestFilePath = Path.Combine(_conditionalActionInstallLocation.Value, ManifestFileName);
            CreateDestDirectoryAndCopy(sourceManifestFilePath, targetManifestFilePath, overwrite: true);
        }

        if (_sourceHasConfigs)
        {
            string targetManifestFilePath = Path.Combine(TargetInstallDirectory, ManifestFileName);
            CreateDestDirectoryAndCopy(sourceManifestFilePath, targetManifestFilePath, overwrite: true);
        }

        // Refreshes IsInstalled so bound views see the new state.
        UpdateIsInstalled();
    }

    /// <summary>
    /// Lists conditional actions first, then config files, each with its absolute target and
    /// whether a file is there now. It reads the disk but changes nothing, so it can serve both the
    /// preview and Install.
    /// </summary>
    public List<InstallResult> PreviewInstall()
    {
        List<InstallResult> results = new List<InstallResult>();

        foreach (string conditionalAction in _sourceConditionalActionFiles)
        {
            string action = Path.GetFileName(conditionalAction);
            string target = Path.Combine(_conditionalActionInstallLocation.Value, action);

            bool overwrite = File.Exists(target);

            results.Add(new InstallResult(conditionalAction, target, overwrite));
        }

        foreach (string configFilePath in _sourceConfigFiles)
        {
            string target = Path.Combine(TargetInstallDirectory, configFilePath);

            bool overwrite = File.Exists(target); // this may not account for if the existing file is out of date
            results.Add(new InstallResult(configFilePath, target, overwrite));
        }

        return results;
    }

    /// <summary>
    /// IsInstalled is true only when every group the source contains has, at its install location,
    /// a manifest with a matching UniqueName. For example, a package with configs but no
    /// conditional actions depends on the config manifest alone. Each local is true when its group
    /// is present but not yet installed there.
    /// </summary>
    public void UpdateIsInstalled()
    {
        if (!HasFiles)
        {
            IsInstalled = false;
        }
        else
        {
            bool conditionalActionInstalled = _sourceHasConditionalActions && !IsConditionalActionInstalled();
            bool configFileInstalled = _sourceHasConfigs && !IsConfigInstalled();

            IsInstalled = !conditionalActionInstalled && !configFileInstalled;
        }
    }

    /// <summary>
    /// Creates the parent directory first, so copies into new subfolders succeed. Without
    /// overwrite, an existing dest makes File.Copy throw.
    /// </summary>
    private void CreateDestDirectoryAndCopy(string source, string dest, bool overwrite = false)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? throw new InvalidOperationException("Destination directory is null."));
        File.Copy(source, dest, overwrite);
    }

    private string GetConditionalActionBackupPath(string backupTimeString)
    {
        return Path.Combine(_conditionalActionInstallLocation.Value, "Backups", backupTimeString);
    }

    private string GetConfigBackupPath(string backupTimeString)
    {
        return Path.Combine(TargetInstallDirectory, "Backups", backupTimeString);
    }

    /// <summary>
    /// A missing file, or content that deserializes to null, counts as not installed, while
    /// malformed JSON makes JsonConvert throw. Every package shares this location, so the latest
    /// install replaces the manifest and earlier packages then read as not installed.
    /// </summary>
    private bool IsConditionalActionInstalled()
    {
        bool sameUniqueNameExists = false;

        string manifestPath = Path.Combine(_conditionalActionInstallLocation.Value, ManifestFileName);
        if (File.Exists(manifestPath))
        {
            string json = File.ReadAllText(manifestPath);
            InstallationManifestModel? manifest = JsonConvert.DeserializeObject<InstallationManifestModel>(json);

            if (manifest is not null && manifest.UniqueName == UniqueName)
            {
                sameUniqueNameExists = true;
            }
        }

        return sameUniqueNameExists;
    }

    /// <summary>
    /// Same check against the manifest in TargetInstallDirectory. Because each group has its own
    /// manifest copy, the two groups are tracked separately.
    /// </summary>
    private bool IsConfigInstalled()
    {
        bool sameUniqueNameExists = false;

        string manifestPath = Path.Combine(TargetInstallDirectory, ManifestFileName);
        if (File.Exists(manifestPath))
        {
            string json = File.ReadAllText(manifestPath);
            InstallationManifestModel? manifest = JsonConvert.DeserializeObject<InstallationManifestModel>(json);

            if (manifest is not null && manifest.UniqueName == UniqueName)
            {
                sameUniqueNameExists = true;
            }
        }

        return sameUniqueNameExists;
    }
}
