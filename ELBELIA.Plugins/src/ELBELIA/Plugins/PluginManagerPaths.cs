/*
 * Locates the plugin installer's data folders and the PluginManager.exe program. Data folders hang
 * off one root directory, and Current gives the default root. The executable is looked for first
 * in the registry's install folder (Windows only), then next to the running application, then in
 * any extra directories the caller passes, and the first hit wins. A search that finds nothing
 * returns null rather than throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using DorneBex.Core.IO;

namespace ELBELIA.Plugins
{
    public class PluginManagerPaths
    {
        public PluginManagerPaths(DirectoryPath root)
        {
            ApplicationDataRoot = root;
        }

        public DirectoryPath ApplicationDataRoot { get; }

        public static PluginManagerPaths Current => LazyDefault.Value;

        /// <summary>
        /// Root is on the system drive: a system directory of C:\Windows\System32 gives
        /// C:\AllaLix\PluginInstaller. A MIRUS_DATA_ROOT environment setting, when present, stands in
        /// for that drive root (as for MirusPaths).
        /// </summary>
        private static Lazy<PluginManagerPaths> LazyDefault => new(() =>
        {
            // Only an unset variable falls back to the system drive, since ?? ignores empty
            // strings. A value of D:\ roots the folder on D:\ instead.
            string pathRoot = Environment.GetEnvironmentVariable("MIRUS_DATA_ROOT") ?? System.IO.Path.GetPathRoot(Environment.SystemDirectory)!;
            DirectoryPath rootPath = new DirectoryPath(pathRoot).Combine("AllaLix").Combine("PluginInstaller");
            return new PluginManagerPaths(rootPath);
        });

        /// <summary>
        /// Read once from this assembly's version and used to pick the registry key for that major
        /// version.
        /// </summary>
        internal static readonly Lazy<int> DefaultMajorVersion = new(() =>
            typeof(PluginManagerPaths).Assembly.GetMajorMinorVersion().Major);
        private const string PluginManagerExeName = "PluginManager.exe";

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static FilePath? FindPluginManagerFromRegistry()
        {
            // For major version 3 this reads SOFTWARE\AllaLix\Mirus3\PluginManager under HKLM.
            string registryKeyPath = $"SOFTWARE\\AllaLix\\Mirus{DefaultMajorVersion.Value}\\PluginManager";
            // Any exception while reading the registry returns null, so the caller moves on to the
            // directory search.
            try
            {
                using Microsoft.Win32.RegistryKey hklm =
                    Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Default);
                using Microsoft.Win32.RegistryKey? key = hklm.OpenSubKey(registryKeyPath);
                // A missing key, an empty InstallFolder value, a folder that no longer exists or a
                // folder without the executable each give null.
                if (key is null)
                    return null;

                string? installFolderPath = key.GetValue("InstallFolder") as string;
                if (string.IsNullOrEmpty(installFolderPath))
                    return null;
                DirectoryPath installFolder = new DirectoryPath(installFolderPath);
                if (!installFolder.Exists)
                    return null;

                string? foundFilePath = installFolder.GetFiles(PluginManagerExeName).FirstOrDefault();
                return string.IsNullOrEmpty(foundFilePath) ? null : new FilePath(foundFilePath);
            }
            catch
            {
                return null;
            }
        }

        public FilePath? GetPluginManagerApplicationLocation(params DirectoryPath[] additionalSearchDirectories)
        {
            static FilePath? FindPluginManagerInDirectory(DirectoryPath directory)
            {
                string? foundFilePath = directory.GetFiles(PluginManagerExeName).FirstOrDefault();
                return string.IsNullOrEmpty(foundFilePath) ? null : new FilePath(foundFilePath);
            }

            // The registry is tried only on Windows; on other systems the search starts with the
            // application folder.
            if (OperatingSystem.IsWindows())
            {
                FilePath? pluginManagerPath = FindPluginManagerFromRegistry();
                if (pluginManagerPath != null)
                    return pluginManagerPath;
            }

            string? appBasePath = AppContext.BaseDirectory;
            if (string.IsNullOrEmpty(appBasePath))
                return null;
            DirectoryPath executingDirectory = new DirectoryPath(appBasePath);
            // The application folder is searched before the caller's directories, which are tried
            // in the order given.
            foreach (DirectoryPath? directory in
                     additionalSearchDirectories.Prepend(executingDirectory))
            {
                FilePath? foundPath = FindPluginManagerInDirectory(directory);
                if (foundPath != null)
                    return foundPath;
            }

            return null;
        }

        /// <summary>
        /// Each folder sits directly under ApplicationDataRoot and passes through Touch before it
        /// is returned. An undefined enum value throws ArgumentOutOfRangeException.
        /// </summary>
        public DirectoryPath GetSpecialPath(SpecialPath specialPath)
        {
            // The alias members share values with PluginExports and Logs, so they land on the same
            // arms.
            return specialPath switch
            {
                SpecialPath.PluginExports => ApplicationDataRoot.Combine("PluginExports").Touch(),
                SpecialPath.Logs => ApplicationDataRoot.Combine("Logs").Touch(),
                _ => throw new ArgumentOutOfRangeException(nameof(specialPath), specialPath, null)
            };
        }

        public enum SpecialPath
        {
            PluginExports,
            Logs,
            // The name the plugin manager's start (PluginManager) reads the logs folder under.
            CommonAppDataLocalLogsVendor = Logs,
            // The name the plugin creator (ELBELIA.PluginManager.Core) saves its exported packages under.
            Downloads = PluginExports
        }
    }
}
