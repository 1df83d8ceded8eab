/*
 * Finds the plugin manager executable and the plugin installer's data folders. On Windows only,
 * GetPluginManagerApplicationLocation first tries an install folder recorded in the local machine
 * registry. It then searches the application base directory, followed by any directories the
 * caller passes, and returns the first match or null. GetSpecialPath returns subfolders of
 * ApplicationDataRoot, which for Current is AllaLix\PluginInstaller at the system drive root.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using DorneBex.Core.IO;

namespace ELBELIA.Devices.VCG;

internal class PluginManagerPaths
{
    internal static readonly Lazy<int>
        DefaultMajorVersion = new Lazy<int>(() => typeof(PluginManagerPaths).Assembly.GetMajorMinorVersion().Major);

    private const string PluginManagerExeName = "PluginManager.exe";

    public PluginManagerPaths(DirectoryPath root)
    {
        ApplicationDataRoot = root;
    }

    public DirectoryPath ApplicationDataRoot { get; }

    public static PluginManagerPaths Current => LazyDefault.Value;

    private static Lazy<PluginManagerPaths> LazyDefault =>
        new Lazy<PluginManagerPaths>(() => new PluginManagerPaths(new DirectoryPath(Path.GetPathRoot(Environment.SystemDirectory))
            .Combine("AllaLix").Combine("PluginInstaller")));

    [SupportedOSPlatform("windows")]
    private static FilePath? FindPluginManagerFromRegistry()
    {
        // The registry key is tied to this assembly's major version. For example, major 6 reads
        // SOFTWARE\AllaLix\Mirus6\PluginManager.
        var subKey = $"SOFTWARE\\AllaLix\\Mirus{DefaultMajorVersion.Value}\\PluginManager";
        try
        {
            // RegistryView.Default follows the process bitness, so a 32-bit process reads the
            // redirected WOW6432Node branch.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Default);
            using var runKey = baseKey.OpenSubKey(subKey);
            if (runKey is null)
            {
                return null;
            }

            // The as cast gives null when the value is not a string, and a missing value gives the
            // empty default; both lead to null.
            var installFolder = runKey.GetValue("InstallFolder", string.Empty) as string;
            if (string.IsNullOrEmpty(installFolder))
            {
                return null;
            }

            var directory = new DirectoryPath(installFolder);
            if (!directory.Exists)
                return null;

            // FirstOrDefault gives null when the folder holds no file of that name.
            var pluginManagerPath = directory.GetFiles(PluginManagerExeName).FirstOrDefault();

            return string.IsNullOrEmpty(pluginManagerPath) ? null : new FilePath(pluginManagerPath);
        }
        catch
        {
            // Any failure, such as denied registry access, counts as not found, so the caller
            // falls back to the directory search.
            return null;
        }
    }

    public FilePath? GetPluginManagerApplicationLocation(params DirectoryPath[] additionalSearchDirectories)
    {
        FilePath? FindPluginManagerInDirectory(DirectoryPath directory)
        {
            var pluginManagerPath = directory.GetFiles(PluginManagerExeName).FirstOrDefault();
            if (string.IsNullOrEmpty(pluginManagerPath))
            {
                return null;
            }

            return new FilePath(pluginManagerPath);
        }

        // A registry hit takes priority over every directory, including the ones the caller
        // passes.
        if (OperatingSystem.IsWindows())
        {
            var registryPath = FindPluginManagerFromRegistry();
            if (registryPath != null)
            {
                return registryPath;
            }
        }

        var baseDirectory = AppContext.BaseDirectory;
        // An empty base directory ends the search, so the additional directories are not examined
        // either.
        if (string.IsNullOrEmpty(baseDirectory))
        {
            return null;
        }

        var baseDirectoryPath = new DirectoryPath(baseDirectory);
        // Prepend puts the base directory first; given D1 and D2 the order is base, D1, D2, and
        // the first folder holding the file wins.
        foreach (var directory in additionalSearchDirectories.Prepend(baseDirectoryPath))
        {
            var candidate = FindPluginManagerInDirectory(directory);
            if (candidate != null)
            {
                return candidate;
            }
        }

        return null;
    }

    public DirectoryPath GetSpecialPath(SpecialPath specialPath)
    {
        // Touch runs on every call; any other value throws.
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
        Logs
    }
}
