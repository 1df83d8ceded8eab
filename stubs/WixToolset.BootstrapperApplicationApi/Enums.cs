// Stand-in for WixToolset.BootstrapperApplicationApi's enums: the values the bootstrapper application reads and sets.
namespace WixToolset.BootstrapperApplicationApi;

public enum LaunchAction
{
    Unknown,
    Uninstall,
    Install,
    Modify,
    Repair
}

public enum Display
{
    Unknown,
    Embedded,
    None,
    Passive,
    Full
}

public enum ResumeType
{
    None,
    Suspend,
    Reboot
}

public enum RelatedOperation
{
    None,
    Downgrade,
    MajorUpgrade
}

public enum RelationType
{
    None,
    Upgrade
}

public enum PackageState
{
    Unknown,
    Absent,
    Present
}

public enum RequestState
{
    None,
    Absent,
    Present,
    Repair
}

public enum FeatureState
{
    Unknown,
    Absent,
    Local
}

/// <summary>An answer to the engine (files in use, errors, messages).</summary>
public enum Result
{
    None,
    Ok,
    Ignore
}

public enum LogLevel
{
    Standard,
    Verbose,
    Error
}

public enum ErrorType
{
    Elevation,
    WindowsInstaller,
    ExePackage,
    HttpServerAuthentication,
    HttpProxyAuthentication
}

public enum ApplyRestart
{
    None
}
