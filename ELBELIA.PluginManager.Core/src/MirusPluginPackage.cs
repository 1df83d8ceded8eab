/*
 * Builds, opens, validates, saves and installs plugin packages stored as zip archives. A single
 * package holds manifest.json beside plugin.zip, which holds the data files; a multi package is a
 * zip of single package files carrying the versioned extension. One constructor wraps a manifest
 * and loose files for saving; the other points at an archive and only detects its type, so the
 * manifest is read later by Open, which Install calls on demand. The _pluginFiles map from
 * manifest to file list is shared state, filled by a constructor or by Open and read by AddFile,
 * RemoveFile, the zip builder and validation.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using ProgressChangedEventArgs = System.ComponentModel.ProgressChangedEventArgs;
using Microsoft.Extensions.Logging;
using ELBELIA.PluginManager.Core.Properties;

#endregion

namespace ELBELIA.PluginManager
{
    public partial class MirusPluginPackage
    {
        #region Constructors

        /// <summary>
        /// Wraps a manifest and loose files as a Single package to be saved. Each file's bare name
        /// is appended once to the manifest's data list, so "C:\a\x.dll" and "D:\x.dll" both give
        /// one "x.dll". With null pluginFiles no entry is stored in _pluginFiles, which the
        /// file-editing and saving methods read.
        /// </summary>
        public MirusPluginPackage(PluginManifest pluginManifest, MirusPaths currentPaths, ILoggerFactory loggerFactory, params string[] pluginFiles)
        {
            this._currentPaths = currentPaths ?? throw new ArgumentNullException(nameof(currentPaths));
            this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this._logger = loggerFactory.CreateLogger<MirusPluginPackage>();
            this._pluginFiles = new Dictionary<PluginManifest, IList<string>>();

            if (pluginFiles != null) _pluginFiles.Add(pluginManifest, pluginFiles.ToList());
            this.Manifests = new[] { pluginManifest };
            // Copying the list means the appends below leave any list the caller handed in through
            // the manifest unchanged.
            pluginManifest.PluginDataFiles = (pluginManifest.PluginDataFiles == null)
                ? new List<string>()
                : new List<string>(pluginManifest.PluginDataFiles);

            if (pluginFiles != null)
            {
                foreach (var pluginFile in pluginFiles)
                {
                    var dataFile = Path.GetFileName(pluginFile);
                    if (!pluginManifest.PluginDataFiles.Contains(dataFile)) pluginManifest.PluginDataFiles.Add(dataFile);
                }
            }


            this.Type = BundleType.Single;
        }

        /// <summary>
        /// Only the bundle type is read here; Manifest stays null until Open runs. An archive
        /// holding neither manifest.json nor any nested package is rejected with the file name in
        /// the message.
        /// </summary>
        public MirusPluginPackage(string mppFilePath, MirusPaths currentPaths, ILoggerFactory loggerFactory)
        {
            this._currentPaths = currentPaths ?? throw new ArgumentNullException(nameof(currentPaths));
            this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this._logger = loggerFactory.CreateLogger<MirusPluginPackage>();
            this._pluginFiles = new Dictionary<PluginManifest, IList<string>>();

            this.FilePath = mppFilePath;
            var type = GetBundleType(mppFilePath);
            if (type == BundleType.None)
            {
                var message = string.Format(Resources.MirusPluginPackage_MirusPluginPackage_PluginPackage_is_missing_manifest_or_is_misformed____0__, Path.GetFileName(mppFilePath));
                throw new InvalidOperationException(message);
            }

            this.Type = type;
        }

        #endregion

        public const string ManifestFileName = "manifest.json";
        /// <summary>
        /// The extension ends in the assembly's major version, so with major 3 it is ".mpb3", and
        /// nested files named with another major's extension are not treated as packages.
        /// </summary>
        public static readonly string Extension = $".mpb{typeof(MirusPluginPackage).Assembly.GetMajorMinorVersion().Major}";
        private const string PluginZipFileName = "plugin.zip";

        #region Instance Methods

        /// <summary>
        /// Works on the one entry of _pluginFiles, which a Single package has. The full path goes
        /// to the source list and the bare name to the manifest, each added only if absent.
        /// </summary>
        public void AddFile(string filepath)
        {
            if (this.Type != BundleType.Single) throw new InvalidOperationException("AddFile(string) can only be called on single bundle types");
            var files = this._pluginFiles.First();
            var currentFiles = files.Value;
            if (currentFiles.Contains(filepath) == false) currentFiles.Add(filepath);

            this.Manifest.PluginDataFiles ??= new List<string>();
            var file = Path.GetFileName(filepath);
            if (this.Manifest.PluginDataFiles.Contains(file) == false) this.Manifest.PluginDataFiles.Add(file);
        }

        /// <summary>
        /// Detects the type from FilePath again and logs the time taken in milliseconds at debug
        /// level.
        /// </summary>
        public BundleType GetBundleType()
        {
            var start = DateTime.Now;
            var type = GetBundleType(this.FilePath);
            var elasped = DateTime.Now - start;
            this._logger.LogDebug("Time to determine bundletype: {Elapsed} ms", elasped.TotalMilliseconds);
            return type;
        }

        /// <summary>
        /// Installed becomes true only when the result carries no error and was not cancelled.
        /// </summary>
        public RunWorkerCompletedEventArgs Install(CancellationToken token)
        {
            if (this.Manifest == null)
            {
                var opened = Open();
                if (opened == false || this.Manifest == null) throw new InvalidOperationException(Resources.MirusPluginPackage_Install_Failed_to_open_mpb_file_for_installation);
            }

            var result = this.Type == BundleType.Single ? InstallSingle(token) : InstallMulti(token);
            this.Installed = result.Error == null && result.Cancelled == false;
            return result;
        }

        public Task<RunWorkerCompletedEventArgs> InstallAsync(CancellationToken token)
        {
            // Passing the token to Task.Run means a token already cancelled stops the task before
            // Install starts.
            return Task.Run(() => Install(token), token);
        }

        public Task<RunWorkerCompletedEventArgs> InstallAsync()
        {
            return InstallAsync(CancellationToken.None);
        }

        public event RunWorkerCompletedEventHandler InstallCompleted;

        public void InstallPackages(ICollection<MirusPluginPackage> packagesToInstall)
        {
            InstallPackages(packagesToInstall, CancellationToken.None);
        }

        public event EventHandler<ProgressChangedEventArgs> InstallProgressChanged;

        /// <summary>
        /// Returns false for an empty path or a missing file, which is the case for a package built
        /// from a manifest that has not been saved yet.
        /// </summary>
        public bool Open()
        {
            if (string.IsNullOrEmpty(this.FilePath) || File.Exists(this.FilePath) == false) return false;
            switch (this.Type)
            {
                case BundleType.Single:
                    return OpenSingle();
                case BundleType.Multi:
                    return OpenMulti();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only the source list shrinks; the manifest's data names are rebuilt from the zipped
        /// files when SaveSingle runs, so the removed file drops out on save.
        /// </summary>
        public void RemoveFile(string filepath)
        {
            if (this.Type != BundleType.Single) throw new InvalidOperationException("RemoveFile(string) can only be called on MirusPluginBundles of type Single");
            var files = this._pluginFiles.First();
            var currentFiles = files.Value;
            currentFiles.Remove(filepath);
        }

        /// <summary>
        /// Only Single packages can be saved this way; multi archives are made with
        /// CreateMultiBundle.
        /// </summary>
        public void Save(string filepath)
        {
            if (string.IsNullOrEmpty(filepath)) throw new ArgumentNullException(nameof(filepath));
            if (this.Type == BundleType.Single)
            {
                SaveSingle(filepath);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        public RunWorkerCompletedEventArgs Uninstall()
        {
            return Uninstall(true);
        }

        /// <summary>
        /// Only Single packages run an uninstall step. Every call returns args with no result, no
        /// error and Cancelled false.
        /// </summary>
        public RunWorkerCompletedEventArgs Uninstall(bool removeBundle)
        {
            if (this.Type == BundleType.Single) UninstallSingle(this, removeBundle);
            return new RunWorkerCompletedEventArgs(null, null, false);
        }

        public Task<RunWorkerCompletedEventArgs> UninstallAsync(CancellationToken token, bool removeBundle)
        {
            return Task.Run(() => Uninstall(removeBundle), token);
        }

        #endregion

        #region Instance Properties

        public List<MirusPluginPackage> DependencyPackages { get; } = new();

        public string FileName { get; private set; }

        /// <summary>
        /// Setting a new path also sets FileName, so "C:\p\tools.mpb3" gives "tools"; an equal
        /// value is ignored.
        /// </summary>
        public string FilePath
        {
            get => this._filePath;
            private set
            {
                if (value.Equals(this._filePath)) return;
                this._filePath = value;
                this.FileName = Path.GetFileNameWithoutExtension(this.FilePath);
            }
        }

        public bool Installed { get; private set; }

        /// <summary>
        /// A file under the installed packages root named from the manifest's name and version.
        /// </summary>
        public string InstalledPackageLocation => GetInstalledPackagePath(this.Manifest, this._currentPaths);

        public bool InstallingDependencies { get; set; }

        /// <summary>
        /// For a multi package this is the first nested manifest.
        /// </summary>
        public PluginManifest Manifest => this.Manifests == null || this.Manifests.Length == 0 ? null : this.Manifests[0];

        public PluginManifest[] Manifests { get; private set; }

        public BundleType Type { get; }

        /// <summary>
        /// Resolves the manifest's relative install path under the installed plugins root; Manifest
        /// must be loaded first.
        /// </summary>
        private DirectoryPath ExtractionLocation => this._currentPaths.GetSpecialPath(MirusPaths.SpecialPath.InstalledPluginsRoot)
            .Combine(this.Manifest.RelativeInstallPath)
            .MakeAbsolute();

        #endregion

        #region Instance Methods

        /// <summary>
        /// The installed manifests are cached and read again only while the cache is null or empty.
        /// </summary>
        private bool EnsureDependencyInstalled(ComponentDependency dependency)
        {
            if (this._installedPlugins == null || this._installedPlugins.Count == 0)
                this._installedPlugins = PluginManifestHelper.GetInstalledManifests(this._currentPaths, this._loggerFactory.CreateLogger<PluginManifestHelper>());
            return EnsureDependencyInstalled(dependency, this._installedPlugins);
        }

        /// <summary>
        /// Extracts the whole archive to a temporary directory that is deleted when the method
        /// returns, after the nested packages have been opened and installed from it. Only
        /// top-level files with the package extension are used. The first pass reports up to 50
        /// percent: with 4 files, after the third it reports (int)(0.75 * 100) / 2 = 37.
        /// </summary>
        private RunWorkerCompletedEventArgs InstallMulti(CancellationToken token)
        {
            IList<MirusPluginPackage> packagesToInstall = new List<MirusPluginPackage>();
            using var tempDirectory = TempDirectory.Create();
            var directory = tempDirectory.Directory;

            ZipFile.ExtractToDirectory(this.FilePath, directory);
            var plugins = Directory.GetFiles(directory);
            var progress = 0;

            foreach (var plugin in plugins)
            {
                var extension = Path.GetExtension(plugin);

                if (extension == Extension)
                {
                    MirusPluginPackage bundle = new(plugin, this._currentPaths, this._loggerFactory);
                    bundle.Open();
                    packagesToInstall.Add(bundle);
                }

                progress++;

                ReportInstallProgress((int)(((double)progress / plugins.Length) * 100) / 2);
            }

            // Cancellation is checked once, between opening the nested packages and installing
            // them.
            token.ThrowIfCancellationRequested();

            var result = InstallPackages(packagesToInstall, token);
            ReportInstallProgress(100);
            return result;
        }

        /// <summary>
        /// Runs install passes. In each pass a package is installed only when every dependency is
        /// met by a fresh read of installed manifests, so packages installed earlier in the same
        /// pass count. Installed packages are removed from the caller's collection and the rest go
        /// to a further pass. With order [A, B] where A needs B, the first pass skips A and
        /// installs B, and the second installs A. A pass that installs nothing logs and throws; an
        /// empty collection also takes that path, because zero equals zero.
        /// </summary>
        private RunWorkerCompletedEventArgs InstallPackages(ICollection<MirusPluginPackage> packagesToInstall, CancellationToken token)
        {
            RunWorkerCompletedEventArgs result = null;
            var initialCount = packagesToInstall.Count;
            IList<MirusPluginPackage> installed = new List<MirusPluginPackage>();

            foreach (var package in packagesToInstall)
            {
                var installable = true;

                if (package.Manifest.Dependencies != null && package.Manifest.Dependencies.Any(dependency => EnsureDependencyInstalled(dependency, PluginManifestHelper.GetInstalledManifests(this._currentPaths, this._loggerFactory.CreateLogger<PluginManifestHelper>())) == false))
                {
                    installable = false;
                }

                if (installable)
                {
                    var packageResult = package.Install(token);
                    // The first result with an error or a cancellation is kept; later results
                    // replace only a successful one.
                    if (result == null || (result.Error == null && result.Cancelled == false)) result = packageResult;
                    installed.Add(package);
                }
            }

            foreach (var package in installed)
                packagesToInstall.Remove(package);

            if (packagesToInstall.Count == initialCount)
            {
                foreach (var package in packagesToInstall)
                {
                    this._logger.LogError("Failed to install {Plugin}:{Id} because dependencies were not installed", package.Manifest.PluginName, package.Manifest.PluginId);
                    // Packages left here were skipped only because their Dependencies list was
                    // non-null and had an unmet entry, so this loop has a list to read.
                    foreach (var dependency in package.Manifest.Dependencies)
                        if (EnsureDependencyInstalled(dependency, PluginManifestHelper.GetInstalledManifests(this._currentPaths, this._loggerFactory.CreateLogger<PluginManifestHelper>())) == false)
                            this._logger.LogError("Required dependency {Plugin}:{MinimumVersion}:{Id} was not installed.  Plugin {Version}:{Component} will not be installed", package.Manifest.PluginName, dependency.MinimumComponentVersion, dependency.ComponentId, package.Manifest.PluginVersion, dependency.ComponentName);
                }

                // The message reports how many packages are still waiting on dependencies.
                throw new DependencyNotInstalledException(string.Format(Resources.MirusPluginPackage_InstallPackages_Failed_to_install__0__packages_because_the_required_dependencies_could_not_be_found, packagesToInstall.Count));
            }

            if (packagesToInstall.Count > 0)
            {
                var remainingResult = InstallPackages(packagesToInstall, token);
                if (result == null || (result.Error == null && result.Cancelled == false)) result = remainingResult;
            }

            return result;
        }

        /// <summary>
        /// Extracts each nested package entry to a temporary file and opens it only to read its
        /// manifest; the temporary files are deleted on return. Entries without a manifest are
        /// logged and skipped. The method returns true even when no manifest is found. Each
        /// manifest is mapped to its own data file names.
        /// </summary>
        private bool OpenMulti()
        {
            using var dir = TempDirectory.Create();
            var manifests = new List<PluginManifest>();

            using (ZipArchive archive = ZipFile.OpenRead(this.FilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    var extension = Path.GetExtension(entry.Name);
                    if (extension == Extension)
                    {
                        // Every nested file goes into one subfolder named after the outer archive.
                        // The entry name, then four random characters, are used only when that
                        // name is empty.
                        var name = Path.GetFileNameWithoutExtension(this.FilePath);
                        if (string.IsNullOrEmpty(name))
                        {
                            name = Path.GetFileNameWithoutExtension(entry.Name);
                            if (string.IsNullOrEmpty(name))
                                name = Guid.NewGuid().ToString().Substring(0, 4);
                        }

                        var tempFilePath = dir.Directory.Combine(name)
                            .CombineWithFilePath(entry.Name);
                        tempFilePath.Parent.Touch();
                        // Entries with the same final name overwrite each other's temporary file.
                        entry.ExtractToFile(tempFilePath, true);

                        var bundle = new MirusPluginPackage(tempFilePath, this._currentPaths, this._loggerFactory);
                        bundle.Open();
                        if (bundle.Manifest == null) this._logger.LogWarning("Failed to find manifest inside of {Entry}", entry.Name);
                        else manifests.Add(bundle.Manifest);
                    }
                }
            }

            this.Manifests = manifests.ToArray();
            this._pluginFiles = new Dictionary<PluginManifest, IList<string>>();
            foreach (var manifest in manifests) this._pluginFiles.Add(manifest, manifest.PluginDataFiles);

            return true;
        }

        /// <summary>
        /// Takes the first entry named manifest.json at any folder depth, since
        /// ZipArchiveEntry.Name is the last path segment. The manifest's own data file names become
        /// the file list; false means no manifest was found.
        /// </summary>
        private bool OpenSingle()
        {
            using var dir = TempDirectory.Create();
            using (ZipArchive archive = ZipFile.OpenRead(this.FilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Name == ManifestFileName)
                    {
                        FilePath path = dir.Directory.CombineWithFilePath(ManifestFileName);
                        entry.ExtractToFile(path, true);
                        var manifest = PluginManifest.FromFile(path);
                        this.Manifests = new[] { manifest };
                        this._pluginFiles = new Dictionary<PluginManifest, IList<string>> { { manifest, manifest.PluginDataFiles } };
                        return true;
                    }
                }

                return false;
            }
        }

        private void ReportInstallCompleted(RunWorkerCompletedEventArgs args)
        {
            this.InstallCompleted?.Invoke(this, args);
        }

        private void ReportInstallProgress(int percentage)
        {
            this.InstallProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percentage, null));
        }

        /// <summary>
        /// The target gets the package extension, so "out.zip" is written as "out.mpb3", and an
        /// existing file there is replaced.
        /// </summary>
        private void SavePackageFile(string filepath, string zippedPluginFiles)
        {
            var file = new FilePath(filepath).ChangeExtension(Extension);
            if (file.Exists)
            {
                this._logger.LogInformation("Plugin file will be overwritten {Path}", file);
                File.Delete(file);
                file.TryDelete();
            }

            using var tempDir = TempDirectory.Create();
            new FilePath(zippedPluginFiles).CopyTo(tempDir.Directory);
            // The package holds plugin.zip and manifest.json side by side, which is the layout
            // GetBundleType reports as Single.
            this.Manifest.Save(tempDir.Directory.CombineWithFilePath(ManifestFileName));
            ZipFile.CreateFromDirectory(tempDir.Directory, file);
        }

        /// <summary>
        /// Builds plugin.zip in a temporary folder, then sets the manifest's data list to that
        /// zip's entry names, so the manifest lists exactly what was packed. Validation runs before
        /// anything is written, so an invalid manifest leaves the target untouched. FilePath then
        /// points at the written file.
        /// </summary>
        private void SaveSingle(string filepath)
        {
            if (this.Type != BundleType.Single) throw new InvalidOperationException("SaveSingle can only be called on Single type bundles");
            using var tempDir = TempDirectory.Create();

            var zippedPluginFiles = tempDir.Directory.CombineWithFilePath(PluginZipFileName);
            CreatePluginZip(this, zippedPluginFiles);

            var pluginFiles = new List<string>();

            using (ZipArchive archive = ZipFile.OpenRead(zippedPluginFiles))
            {
                pluginFiles.AddRange(archive.Entries.Select(e => e.Name));
            }

            this.Manifest.PluginDataFiles = pluginFiles;
            ValidateManifest();
            SavePackageFile(filepath, zippedPluginFiles);

            this.FilePath = Path.ChangeExtension(filepath, Extension);
        }

        private void ValidateManifest()
        {
            // The source paths let validation open .zip data files from where they actually are.
            ValidateManifest(this.Manifest, this._currentPaths, this._pluginFiles[this.Manifest]);
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// Copies each package file into a temporary folder and zips the folder to filepath,
        /// replacing any file already there. The returned package detects its type from the new
        /// archive; even one nested package counts as Multi.
        /// </summary>
        public static MirusPluginPackage CreateMultiBundle(string filepath, MirusPaths paths, IEnumerable<string> bundlePaths, ILoggerFactory loggerFactory)
        {
            if (string.IsNullOrEmpty(filepath)) throw new ArgumentException("Value cannot be null or empty.", nameof(filepath));
            var logger = loggerFactory.CreateLogger<MirusPluginPackage>();
            var bundleFiles = bundlePaths?.ToArray();
            if (bundlePaths == null || bundleFiles.Length == 0) throw new InvalidOperationException("At least 1 bundle must be included in a multi bundle");
            using var tempDirectory = TempDirectory.Create();

            EnumerableExtensions.ForEach(bundleFiles.Select(p => new FilePath(p)), p => { p.CopyTo(tempDirectory.Directory, false); });

            if (File.Exists(filepath))
            {
                logger.LogWarning("Multi-bundle will be overwritten {Path}", filepath);
                File.Delete(filepath);
            }

            ZipFile.CreateFromDirectory(tempDirectory.Directory, filepath);
            return new MirusPluginPackage(filepath, paths, loggerFactory);
        }

        public static bool EnsureDependencyInstalled(ComponentDependency dependency, IEnumerable<PluginManifest> installedPlugins)
        {
            // True when an installed manifest has the dependency's id and a version at least the
            // minimum: a minimum of 1.2 is met by 1.3. A null list gives false.
            return installedPlugins != null && installedPlugins.Where(manifest => manifest.PluginId == dependency.ComponentId).Any(manifest => manifest.PluginVersion >= dependency.MinimumComponentVersion);
        }

        /// <summary>
        /// manifest.json at any depth returns Single at once. Otherwise nested package entries are
        /// counted: the second returns Multi early, one alone gives Multi, and none gives None. Two
        /// nested entries before a manifest give Multi, but one nested entry followed by a manifest
        /// gives Single.
        /// </summary>
        public static BundleType GetBundleType(string mppFilePath)
        {
            var count = 0;
            using ZipArchive archive = ZipFile.OpenRead(mppFilePath);

            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (entry.Name == ManifestFileName) return BundleType.Single;

                var extension = Path.GetExtension(entry.Name);
                if (extension == Extension)
                {
                    count += 1;
                    if (count > 1) return BundleType.Multi;
                }
            }

            return count > 0 ? BundleType.Multi : BundleType.None;
        }

        public static string GetInstalledPackagePath(PluginManifest manifest, MirusPaths paths)
        {
            // Name "Tools" with version 1.2.0 gives "Tools-1.2.0.mpb3" when the extension is
            // ".mpb3".
            var filename = manifest.PluginName + "-" + manifest.PluginVersion + Extension;
            return paths.GetSpecialPath(MirusPaths.SpecialPath.InstalledPackagesRoot)
                .CombineWithFilePath(filename);
        }

        /// <summary>
        /// Checks the required fields in order and throws on the first missing one. Then the
        /// resolved install path must contain the application data root, so a relative path with
        /// enough ".." segments to leave it fails. Last, the data files are scanned for .py and
        /// .dll, looking one level into .zip files, and the result is matched against
        /// PluginFileType.
        /// </summary>
        public static void ValidateManifest(PluginManifest manifest, MirusPaths paths, IEnumerable<string> pluginFiles = null)
        {
            if (manifest.PluginId == Guid.Empty)
            {
                ThrowInvalidManifest(nameof(manifest.PluginId));
                return;
            }

            if (manifest.PluginVersion == null)
            {
                ThrowInvalidManifest(nameof(manifest.PluginVersion));
                return;
            }

            if (manifest.MinimumMirusVersion == null)
            {
                ThrowInvalidManifest(nameof(manifest.MinimumMirusVersion));
                return;
            }

            if (manifest.RelativeInstallPath == null)
            {
                ThrowInvalidManifest(nameof(manifest.RelativeInstallPath));
                return;
            }

            if (string.IsNullOrEmpty(manifest.PluginToken))
            {
                ThrowInvalidManifest(nameof(manifest.PluginToken));
                return;
            }

            if (manifest.PluginDataFiles == null || manifest.PluginDataFiles.Count == 0)
            {
                ThrowInvalidManifest(nameof(manifest.PluginDataFiles));
                return;
            }

            var path = paths.GetSpecialPath(MirusPaths.SpecialPath.InstalledPluginsRoot)
                .Combine(manifest.RelativeInstallPath)
                .MakeAbsolute();
            if (!path.FullPath.Contains(paths.ApplicationDataRoot))
                ThrowInvalidManifest(nameof(manifest.RelativeInstallPath));

            var dll = false;
            var python = false;
            var index = 0;

            foreach (var file in manifest.PluginDataFiles)
            {
                var extension = Path.GetExtension(file);

                if (extension != null)
                {
                    // Lower-casing lets ".DLL" and ".Py" match.
                    extension = extension.ToLower();
                    if (extension == ".py") python = true;
                    else if (extension == ".dll") dll = true;
                    else if (extension == ".zip")
                    {
                        // A zip is found by matching its name among the source paths; without a
                        // match the bare name is opened relative to the current directory.
                        using var archive = ZipFile.OpenRead(pluginFiles?.FirstOrDefault(p => Path.GetFileName(p) == file) ?? file);

                        // The scan stops at the first .py or .dll entry, so only that entry's type
                        // is recorded for this archive.
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            extension = Path.GetExtension(entry.Name);
                            if (string.IsNullOrEmpty(extension) == false)
                            {
                                extension = extension.ToLower();
                                if (extension == ".py")
                                {
                                    python = true;
                                    break;
                                }

                                if (extension == ".dll")
                                {
                                    dll = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                index += 1;
            }

            if (index == 0) throw new InvalidOperationException(Resources.MirusPluginPackage_ValidateManifest_Invalid_plugin_files___A_directory_is_not_a_valid_plugin_file);

            switch (manifest.PluginFileType)
            {
                case PluginFileType.Python:
                    if (python == false) throw new InvalidOperationException($@"Plugin Manifest states the plugin package is a {nameof(PluginFileType.Python)} plugin but no file of type .py was found in the package");
                    break;
                case PluginFileType.Dll:
                    // Core plugins of the Dll type pass without any .dll file.
                    if (dll == false && manifest.PluginType != PluginType.Core) throw new InvalidOperationException($@"Plugin Manifest states the plugin package is a {nameof(PluginFileType.Dll)} plugin but no file of type .dll was found in the package");
                    break;
                default:
                    // Any file type other than Python or Dll is rejected.
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// A lone .zip source is copied unchanged as plugin.zip. Otherwise each source that is not
        /// a directory is added at the archive root under its file name; directories are skipped,
        /// not walked.
        /// </summary>
        private static void CreatePluginZip(MirusPluginPackage bundle, FilePath outputPath)
        {
            bundle.Manifest.PluginDataFiles ??= new List<string>();

            using var pluginDir = TempDirectory.Create();
            if (bundle._pluginFiles[bundle.Manifest].Count == 1)
            {
                var extension = Path.GetExtension(bundle._pluginFiles[bundle.Manifest][0]);
                if (string.IsNullOrEmpty(extension) == false)
                {
                    extension = extension.ToLower();
                    if (extension == ".zip")
                    {
                        File.Copy(bundle._pluginFiles[bundle.Manifest][0], outputPath);
                        return;
                    }
                }
            }

            using var archive = ZipFile.Open(outputPath, ZipArchiveMode.Create);

            foreach (var file in bundle._pluginFiles[bundle.Manifest])
            {
                var attrs = File.GetAttributes(file);
                if ((attrs & FileAttributes.Directory) != FileAttributes.Directory)
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }

        /// <summary>
        /// Always throws, so the return after each call in ValidateManifest is never reached.
        /// </summary>
        private static void ThrowInvalidManifest(string propertyName)
        {
            throw new InvalidOperationException(string.Format(Resources.MirusPluginPackage_ThrowInvalidManifest_Invalid_Plugin_Manifest___0__is_not_valid, propertyName));
        }

        #endregion

        #region Fields

        private readonly MirusPaths _currentPaths;
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Cache of installed manifests read by the instance EnsureDependencyInstalled.
        /// </summary>
        private IList<PluginManifest> _installedPlugins;
        /// <summary>
        /// Maps each manifest to source file paths when built from files, or to the manifest's data
        /// file names after Open.
        /// </summary>
        private Dictionary<PluginManifest, IList<string>> _pluginFiles;
        private string _filePath;

        #endregion

        public enum BundleType
        {
            /// <summary>
            /// The archive holds neither manifest.json nor any nested package file.
            /// </summary>
            None,
            Single,
            Multi
        }
    }
}
