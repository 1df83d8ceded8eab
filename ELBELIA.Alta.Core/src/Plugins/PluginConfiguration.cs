using Newtonsoft.Json;
using System.IO;

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents external configuration values for a specified Mirus plugin. These values include the location
    /// of the plugin in the file system, the location of resources associated with this plugin and the
    /// dependencies associated with the plugin.
    /// </summary>
    /// <remarks>
    /// A Mirus plugin is represented as an external component which may contain any number of dependencies. This
    /// class is designed to cover the shared configuration values which may be present in the outer plugin as well
    /// as the many associated dependencies.
    /// </remarks>
    public class PluginConfiguration
    {
        /// <summary>
        /// Each plugin and each dependency keeps its resources in a subfolder of this name under
        /// its own install root.
        /// </summary>
        private const string ResourcesFolderName = "Resources";
        /// <summary>
        /// Kept private so callers cannot change the graph without going through AddDependency,
        /// which also records the dependency's root.
        /// </summary>
        private readonly List<PluginConfiguration> _dependencies;
        /// <summary>
        /// Keyed by the dependency's PluginId, so two dependencies with the same id share one root
        /// and the later one wins.
        /// </summary>
        private readonly Dictionary<Guid, string> _dependencyRoots;
        /// <summary>
        /// Set only by GetAssemblyPath, and reused only while the file it names still exists.
        /// </summary>
        private string? _foundAssemblyPath;
        /// <summary>
        /// Stays null until SetPaths runs; AddDependency and GetAssemblyPath test it to know
        /// whether paths are known yet.
        /// </summary>
        private string? _pluginsDirectoryPath;

        /// <summary>
        /// Initializes an instance of the <see cref="PluginConfiguration"/> class using the supplied
        /// parameters.
        /// </summary>
        /// <param name="pluginManifest">A PluginManifest</param>
        /// <param name="fileSystem">The file system</param>
        /// <param name="mirusVersion">The version of the calling Mirus client</param>
        /// <remarks>
        /// This class can only be instantiated with an instance of a <see cref="PluginManifest"/> class. Since
        /// the paths are specifically calculated dependent upon the manifest, the class should never be created
        /// without the manifest.
        /// </remarks>
        public PluginConfiguration(PluginManifest pluginManifest, DorneBex.Core.IO.FileSystem fileSystem, Version mirusVersion)
        {
            FileSystem = fileSystem;
            MirusVersion = mirusVersion;

            // The manifest is the sole source of every path this class works out, which is why it
            // is required here.
            PluginManifest = pluginManifest;
            _dependencyRoots = new Dictionary<Guid, string>();

            _dependencies = new List<PluginConfiguration>();
            // Filled by SetPaths; until then this list is empty.
            ResourceRoots = new List<string>();
        }

        /// <summary>
        /// Gets the path to the folder containing the configuration files used for a particular plugin. This path
        /// will not exist unless <see cref="SetPaths"/> has been called.
        /// </summary>
        /// <value>A file system path.</value>
        public string? ConfigurationRoot { get; private set; }

        /// <summary>
        /// Gets a list of configuration definitions specifically for the plugin dependencies. The plugin itself will
        /// not be contained in this list.
        /// </summary>
        /// <value>A list of plugin configurations.</value>
        public IList<PluginConfiguration> Dependencies
        {
            // Hands back a copy, so changing the returned list never changes the dependency graph.
            get { return new List<PluginConfiguration>(_dependencies); }
        }

        /// <summary>
        /// Gets the <see cref="DorneBex.Core.IO.FileSystem"/> class used to execute file system commands.
        /// </summary>
        /// <value>A shared library file system.</value>
        /// <remarks>
        /// It is necessary to use the FileSystem class instead of System.IO because the supporting operations
        /// for this platform are buggy and do not properly supply the desired behaviors
        /// of the framework.
        /// </remarks>
        public DorneBex.Core.IO.FileSystem FileSystem { get; }

        /// <summary>
        /// Gets the file system path to the Mirus host manifest.
        /// </summary>
        /// <value>The full path to the Mirus manifest.</value>
        /// <remarks>
        /// This value should only be set to the Mirus host manifest. This path will not exist unless
        /// <see cref="SetPaths"/> has been called.
        /// </remarks>
        public string? HostManifestRoot { get; private set; }

        /// <summary>
        /// Gets the file system path to the Mirus root Plugins folder for this installation.
        /// </summary>
        /// <value>The full path to the plugins directory for this Mirus installation.</value>
        /// <remarks>
        /// This path will not exist unless <see cref="SetPaths"/> has been called.
        /// </remarks>
        public string? HostPluginRoot { get; private set; }

        /// <summary>
        /// Gets the version of the Mirus host assembly.
        /// </summary>
        /// <value>A <see cref="Version"/> class.</value>
        public Version MirusVersion { get; }

        /// <summary>
        /// Gets the <see cref="PluginManifest"/> class associated with this configuration.
        /// </summary>
        public PluginManifest PluginManifest { get; }

        /// <summary>
        /// Gets the file system path to this plugin's containing folder.
        /// </summary>
        /// <value>The full path to the folder containing this plugin.</value>
        /// <remarks>
        /// This path will not exist unless <see cref="SetPaths"/> has been called.
        /// </remarks>
        public string? PluginRoot { get; private set; }

        /// <summary>
        /// Gets the list of file system paths used for the resource roots for this plugin and all plugin
        /// dependencies.
        /// </summary>
        /// <value>Any number of resource root paths.</value>
        /// <remarks>
        /// The resource paths contain items such as Theme.xaml files used for WPF interface styles. The resource
        /// paths can be used to discover these values as necessary. They only include the root Resources
        /// folder within each plugin folder.
        /// </remarks>
        public IList<string> ResourceRoots { get; }

        /// <summary>
        /// Registers a <see cref="PluginConfiguration"/> class as a dependency of this instance.
        /// </summary>
        /// <param name="dependency">The plugin dependency.</param>
        /// <remarks>
        /// Once this method has been called the dependency configuration will be part of the inner
        /// dependency graph.
        /// </remarks>
        public void AddDependency(PluginConfiguration dependency)
        {
            _dependencies.Add(dependency);
            // A dependency added after SetPaths gets its root recorded at once; one added before
            // gets it when SetPaths walks the list. A dependency added late has no resource root
            // added, because ResourceRoots is only rebuilt by SetPaths.
            if (!string.IsNullOrEmpty(_pluginsDirectoryPath))
            {
                UpdateDependencyRoot(dependency.PluginManifest, GetRoot(dependency.PluginManifest));
            }
        }

        /// <summary>
        /// Determines whether this instance and a specified object, which must also be a
        /// <see cref="PluginConfiguration"/> class, have the same value.
        /// </summary>
        /// <param name="obj">A PluginConfiguration.</param>
        /// <returns><see langword="true" /> if this instance and a specified <see cref="PluginConfiguration"/>
        /// class has the same value; otherwise, <see langword="false" />.
        /// </returns>
        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            // Same instance is equal at once; other instances are compared by their manifests.
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so a derived configuration never equals a base one.
            if (obj.GetType() != GetType()) return false;
            return Equals((PluginConfiguration)obj);
        }

        /// <summary>
        /// Gets the path to this plugin's primary assembly file.
        /// </summary>
        /// <returns>The full path to this plugin's dll.</returns>
        /// <exception cref="InvalidOperationException">Thrown if the paths have not been configured using the
        /// <see cref="SetPaths"/> method.</exception>
        /// <remarks>
        /// In order to correctly populate this value, the <see cref="SetPaths"/> must be called. Once called,
        /// the path for the assembly is cached for optimized use later.
        /// </remarks>
        public string GetAssemblyPath()
        {
            // With no plugins directory there is no root to search, so this fails instead of
            // returning an empty path.
            if (string.IsNullOrEmpty(_pluginsDirectoryPath))
            {
                throw new InvalidOperationException(
                    Properties.Resource
                        .PluginConfiguration_GetAssemblyPath_A_plugin_root_has_not_been_configured_);
            }

            // if we cached the found path, just use it (unless the main bundle file no longer exists)
            if (!string.IsNullOrEmpty(_foundAssemblyPath) && FileSystem.File.Exists(_foundAssemblyPath!))
            {
                return _foundAssemblyPath!;
            }

            // Dll plugins are found by assembly name and script plugins by script file name.
            var searchPattern = PluginManifest.PluginFileType == PluginFileType.Dll
                ? PluginManifest.PluginAssemblyName
                : PluginManifest.ScriptFileName;

            // look in the root
            var localPath = FileSystem.Directory.GetFiles(PluginRoot!, searchPattern!, true);

            if (localPath.Length > 0)
            {
                _foundAssemblyPath = localPath[0];
                return _foundAssemblyPath;
            }

            // look in all dependencies
            foreach (var dependency in Dependencies)
            {
                // Dependencies are searched by this plugin's assembly name, not the script file
                // name, even for script plugins.
                localPath = FileSystem.Directory.GetFiles(GetDependencyRoot(dependency), this.PluginManifest.PluginAssemblyName!, true);

                if (localPath.Length <= 0)
                {
                    continue;
                }

                _foundAssemblyPath = localPath[0];
                return _foundAssemblyPath;
            }

            // retun a blank string if not found anywhere
            return string.Empty;
        }

        /// <summary>
        /// Returns the root folder path for a given dependency.
        /// </summary>
        /// <param name="dependencyManifest">The dependency.</param>
        /// <returns>The root path.</returns>
        /// <remarks>
        /// Because dependencies can be shared among multiple plugins it is sometimes necessary to determine the
        /// root from a master list. This method will walk the list of dependencies and return the correct root
        /// directory for the asked for manifest.
        /// </remarks>
        public string GetDependencyRoot(PluginConfiguration dependencyManifest)
        {
            // Returns empty for a dependency whose root has not been recorded, that is, one never
            // seen by SetPaths or by AddDependency after SetPaths.
            if (!_dependencyRoots.TryGetValue(dependencyManifest.PluginManifest.PluginId, out var directory))
            {
                return string.Empty;
            }

            return directory;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
        public override int GetHashCode()
        {
            // Uses the manifest's hash to match Equals, which compares manifests.
            return PluginManifest?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Populates the root locations for any number of files and folder locations.
        /// </summary>
        /// <param name="pluginsDirectoryPath">The root directory for Mirus plugin files.</param>
        /// <param name="manifestPath">The Mirus host manifest root.</param>
        /// <param name="configurationRoot">The Mirus plugin configuration root.</param>
        public void SetPaths(string pluginsDirectoryPath, string? manifestPath, string configurationRoot)
        {
            // Must be set before GetRoot is called, because GetRoot combines against this field.
            _pluginsDirectoryPath = pluginsDirectoryPath;
            PluginRoot = GetRoot(PluginManifest);
            // The configuration folder is named after the plugin, not its install path; for
            // example "Config" with plugin "Alpha" gives "Config\Alpha".
            ConfigurationRoot = Path.Combine(configurationRoot, PluginManifest.PluginName);

            HostPluginRoot = pluginsDirectoryPath;
            HostManifestRoot = manifestPath;

            // build out the resource roots
            ResourceRoots.Clear();
            ResourceRoots.Add(Path.Combine(PluginRoot!, ResourcesFolderName));

            // Cleared so roots from an earlier call with a different plugins directory do not
            // survive.
            _dependencyRoots.Clear();
            // loop through dependencies and determine roots for all
            foreach (var dependency in Dependencies)
            {
                var root = GetRoot(dependency.PluginManifest);
                ResourceRoots.Add(Path.Combine(root, ResourcesFolderName));
                UpdateDependencyRoot(dependency.PluginManifest, root);
            }
        }

        /// <summary>
        /// Two configurations are equal when their manifests are equal, whatever their paths or
        /// dependencies.
        /// </summary>
        protected bool Equals(PluginConfiguration other)
        {
            return Equals(PluginManifest, other.PluginManifest);
        }

        private string GetRoot(PluginManifest manifest)
        {
            // The install path is taken as relative to the plugins directory; for example
            // "Plugins" with "Alpha\bin" gives "Plugins\Alpha\bin".
            var pluginRoot = FileSystem.Path.Combine(_pluginsDirectoryPath, manifest.RelativeInstallPath);
            // Normalises to an absolute path, so a relative or ".." segment in the manifest
            // resolves to its real location.
            pluginRoot = FileSystem.Path.GetFullPath(pluginRoot);

            return pluginRoot;
        }

        private void UpdateDependencyRoot(PluginManifest manifest, string dependencyRoot)
        {
            // Uses the indexer, so a second dependency with the same PluginId replaces the first
            // one's root instead of throwing.
            _dependencyRoots[manifest.PluginId] = dependencyRoot;
        }
    }
}
