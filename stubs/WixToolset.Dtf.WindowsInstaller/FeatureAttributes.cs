// Stand-in for WixToolset.Dtf.WindowsInstaller's FeatureAttributes: the Windows Installer feature attribute bits read from bundle data.
namespace WixToolset.Dtf.WindowsInstaller;

[Flags]
public enum FeatureAttributes
{
    None = 0,

    /// <summary>The feature cannot be turned off in the UI (msidbFeatureAttributesUIDisallowAbsent).</summary>
    UIDisallowAbsent = 16
}
