/*
 * Holds a four-part version whose last part encodes both a build type and a build number, and
 * renders it as a semantic version string. The two factory methods read the fourth component of an
 * assembly Version or a FileVersionInfo. They split that value with GetBuildType and
 * GetBuildNumber, which share the same numeric bands. Instances are immutable and compare by value
 * over all five fields.
 */
using System.Diagnostics;

namespace DorneBex.Core;

public class JsVersion
{
    public JsVersion(int major, int minor, int patch, BuildType buildType, int buildNumber)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        BuildType = buildType;
        BuildNumber = buildNumber;

        // Clamping matters because GetBuildNumber passes negative inputs through unchanged.
        if (Major < 0)
            Major = 0;

        if (Minor < 0)
            Minor = 0;

        if (Patch < 0)
            Patch = 0;

        if (BuildNumber < 0)
            BuildNumber = 0;
    }

    public int BuildNumber { get; }

    public BuildType BuildType { get; }

    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    public string SemanticVersion
    {
        get
        {
            var result = string.Format("{0}.{1}.{2}", Major, Minor, Patch);
            // Non-release types append a label and the build number; for example, Beta build 42 on
            // 1.2.3 gives "1.2.3-beta.42". A BuildType outside the four cases throws.
            return BuildType switch
            {
                BuildType.Development => result + string.Format("-{0}.{1}", "dev", BuildNumber),
                BuildType.Alpha => result + string.Format("-{0}.{1}", "alpha", BuildNumber),
                BuildType.Beta => result + string.Format("-{0}.{1}", "beta", BuildNumber),
                BuildType.Release => result,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    /// <summary>
    /// Uses the band-reduced BuildNumber rather than the encoded value. So 1.2.3-beta.42 becomes
    /// revision 42, which FromAssemblyVersion would read as Development.
    /// </summary>
    public Version Version => new Version(Major, Minor, Patch, BuildNumber);

    public static JsVersion FromAssemblyVersion(Version version)
    {
        // Version.Revision is -1 when the version has fewer than four components, which becomes
        // Release with build number 0.
        return new JsVersion(version.Major, version.Minor, version.Build, GetBuildType(version.Revision), GetBuildNumber(version.Revision));
    }

    public static JsVersion FromFileVersionInfo(FileVersionInfo fileVersionInfo)
    {
        return new JsVersion(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, GetBuildType(fileVersionInfo.FilePrivatePart), GetBuildNumber(fileVersionInfo.FilePrivatePart));
    }

    /// <summary>
    /// Strips the band base. Values from 20000 to 49999 lose their own ten-thousand base, and every
    /// other value from 10000 up loses 10000: 55000 gives 45000 and 12345 gives 2345.
    /// </summary>
    private static int GetBuildNumber(int assemblyBuildNumber)
    {
        if (assemblyBuildNumber >= 20000 && assemblyBuildNumber < 30000)
            return assemblyBuildNumber - 20000;

        if (assemblyBuildNumber >= 30000 && assemblyBuildNumber < 40000)
            return assemblyBuildNumber - 30000;

        if (assemblyBuildNumber >= 40000 && assemblyBuildNumber < 50000)
            return assemblyBuildNumber - 40000;

        if (assemblyBuildNumber >= 10000)
            return assemblyBuildNumber - 10000;

        return assemblyBuildNumber;
    }

    /// <summary>
    /// Anything outside the Alpha, Beta and Release bands, including 0–19999 and values of 50000
    /// and above, is Development.
    /// </summary>
    private static BuildType GetBuildType(int assemblyBuildNumber)
    {
        if (assemblyBuildNumber >= 20000 && assemblyBuildNumber < 30000)
            return BuildType.Alpha;

        if (assemblyBuildNumber >= 30000 && assemblyBuildNumber < 40000)
            return BuildType.Beta;

        if ((assemblyBuildNumber >= 40000 && assemblyBuildNumber < 50000) || assemblyBuildNumber < 0)
            return BuildType.Release;

        return BuildType.Development;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires an exact type match, so a derived instance never equals a base JsVersion with
        // the same fields.
        if (obj.GetType() != GetType()) return false;
        return Equals((JsVersion)obj);
    }

    public override int GetHashCode()
    {
        int hashCode = BuildNumber;
        hashCode = (hashCode * 397) ^ (int)BuildType;
        hashCode = (hashCode * 397) ^ Major;
        hashCode = (hashCode * 397) ^ Minor;
        hashCode = (hashCode * 397) ^ Patch;
        return hashCode;
    }

    protected bool Equals(JsVersion other)
    {
        return BuildNumber == other.BuildNumber && BuildType == other.BuildType && Major == other.Major && Minor == other.Minor && Patch == other.Patch;
    }
}
