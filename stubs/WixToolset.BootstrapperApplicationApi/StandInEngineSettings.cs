// Stand-in engine settings: what a real Burn engine would take from its bundle and command line.
using System.Reflection;
using System.Xml.Linq;

namespace WixToolset.BootstrapperApplicationApi;

public sealed class StandInEngineSettings
{
    public LaunchAction Action { get; set; } = LaunchAction.Install;

    public Display Display { get; set; } = Display.Full;

    public ResumeType Resume { get; set; } = ResumeType.None;

    /// <summary>The bundle's package ids, in chain order.</summary>
    public List<string> PackageIds { get; } = [];

    /// <summary>The engine's variables (InstallFolder, WixBundleLog, WixBundleVersion, LaunchTarget...).</summary>
    public Dictionary<string, string> Variables { get; } = new(StringComparer.Ordinal);

    /// <summary>Where the stand-in keeps what it has "installed": the bundle version, then one package id a line.</summary>
    public string StateFile { get; set; } = Path.Combine(Path.GetTempPath(), "WixStandInEngine", "bundle.state");

    /// <summary>A package whose execution fails (Windows Installer error 1603), or null.</summary>
    public string? FailingPackageId { get; set; }

    /// <summary>
    /// Package ids from the bundle's application data file (WixPackageProperties/@Package), if it exists;
    /// then Burn's switches: /install (default), /uninstall, /repair, /modify, /quiet or /silent (no UI),
    /// /passive, /full, /log FILE (WixBundleLog), NAME=VALUE (a variable); and the stand-in's own:
    /// /state FILE, /fail PACKAGEID. WixBundleVersion defaults to the program's version; the state
    /// file defaults to %LocalAppData%\WixStandInEngine\{bundle id}.state.
    /// </summary>
    public static StandInEngineSettings FromCommandLine(IEnumerable<string> args, string applicationDataFile)
    {
        var settings = new StandInEngineSettings();
        var bundleId = "bundle";
        if (File.Exists(applicationDataFile))
        {
            var data = XDocument.Load(applicationDataFile);
            settings.PackageIds.AddRange(data.Descendants().Where(e => e.Name.LocalName == "WixPackageProperties")
                .Select(e => (string?)e.Attribute("Package")).OfType<string>());
            bundleId = data.Descendants().FirstOrDefault(e => e.Name.LocalName == "WixBundleProperties")?.Attribute("Id")?.Value ?? bundleId;
        }

        settings.StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WixStandInEngine", bundleId + ".state");
        settings.Variables["WixBundleVersion"] = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";

        using var arg = args.GetEnumerator();
        while (arg.MoveNext())
        {
            var name = arg.Current.TrimStart('/', '-').ToLowerInvariant();
            switch (name)
            {
                case "install": settings.Action = LaunchAction.Install; break;
                case "uninstall": settings.Action = LaunchAction.Uninstall; break;
                case "repair": settings.Action = LaunchAction.Repair; break;
                case "modify": settings.Action = LaunchAction.Modify; break;
                case "quiet" or "q" or "silent" or "s": settings.Display = Display.None; break;
                case "passive": settings.Display = Display.Passive; break;
                case "full": settings.Display = Display.Full; break;
                case "log" or "l" when arg.MoveNext(): settings.Variables["WixBundleLog"] = Path.GetFullPath(arg.Current); break;
                case "state" when arg.MoveNext(): settings.StateFile = Path.GetFullPath(arg.Current); break;
                case "fail" when arg.MoveNext(): settings.FailingPackageId = arg.Current; break;
                default:
                    var equals = arg.Current.IndexOf('=');
                    if (equals > 0)
                    {
                        settings.Variables[arg.Current[..equals]] = arg.Current[(equals + 1)..];
                    }

                    break;
            }
        }

        return settings;
    }
}
