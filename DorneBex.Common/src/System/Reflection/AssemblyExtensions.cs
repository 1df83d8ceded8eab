namespace System.Reflection;

public static class AssemblyExtensions
{
    public static string? GetInformationalVersion(this Assembly assembly)
        => assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    /// <summary>
    /// Gets the version number as specified in the GitVersion metadata of the GitVersion tool, in the format 'major.minor.patch'.<br />
    /// <br />
    /// If the GitVersion metadata is not present, the Assembly Version is used.
    /// </summary>
    /// <param name="assembly">The assembly.</param>
    /// <returns>The version number in the format major.minor.patch.</returns>
    public static Version GetMajorMinorPatchVersion(this Assembly assembly)
    {
        if (assembly == null)
        {
            throw new ArgumentNullException(nameof(assembly));
        }

        // GitVersion sets the 'MajorMinorPatch' metadata attribute
        var major_minor_patch = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "MajorMinorPatch")?
            .Value;

        // The metadata value is used only when it parses as a Version; otherwise the assembly
        // version is tried.
        if (!string.IsNullOrEmpty(major_minor_patch) && Version.TryParse(major_minor_patch, out var version))
        {
            return version;
        }

        // Fall back on the Assembly's version attribute
        var assembly_version = assembly.GetName().Version;

        if (assembly_version is not null)
        {
            // short version without the revision
            return new Version(assembly_version.Major, assembly_version.Minor, assembly_version.Build);
        }

        throw new ArgumentException(
            $"Assembly {assembly.FullName} does not have version metadata",
            nameof(assembly));
    }

    /// <summary>
    /// Gets the version number as specified in the GitVersion metadata of the GitVersion tool, in the format 'major.minor'.<br />
    /// <br />
    /// If the GitVersion metadata is not present, the Assembly Version is used.
    /// </summary>
    /// <param name="assembly">The assembly.</param>
    /// <returns>The version number in the format major.minor.</returns>
    public static Version GetMajorMinorVersion(this Assembly assembly)
    {
        var fullVersion = assembly.GetMajorMinorPatchVersion();
        // For example, 1.2.3 becomes 1.2.
        return new Version(fullVersion.Major, fullVersion.Minor);
    }

    public static string RunningDirectory(this Assembly assembly)
    {
        if (assembly == null)
            throw new ArgumentNullException(nameof(assembly));

        // This returns the application's base directory, whichever assembly it is called on.
        return AppContext.BaseDirectory;
    }
}
