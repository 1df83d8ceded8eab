using InstallerUI;
using InstallerUI.Engine;
using Microsoft.Extensions.Logging.Abstractions;
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;

/// <summary>
/// Drives the installer's engine-side classes (bundle data, detector, planner, unattended installer) the way
/// InstallationBootstrapper.Run does for a quiet run, without the WPF application host the real bootstrapper derives from.
/// </summary>
internal sealed class QuietBootstrapper : BootstrapperApplication, IInstallationBootstrapper
{
    public static string DataFile => Path.Combine(AppContext.BaseDirectory, "BootstrapperApplicationData.xml");

    public IEngine Engine { get; private set; } = null!;
    public IntPtr WindowHandle => IntPtr.Zero;
    public IBootstrapperCommand Command { get; private set; } = null!;
    public Bundle Bundle { get; private set; } = null!;
    public ActionResult Result { get; private set; } = ActionResult.NotExecuted;
    public Exception? Failure { get; private set; }

    /// <summary>Runs this application on the stand-in engine with Burn's switches and returns the exit code.</summary>
    public static (QuietBootstrapper App, int ExitCode) Run(string stateFile, params string[] args)
    {
        var app = new QuietBootstrapper();
        return (app, app.RunOn(stateFile, args));
    }

    public int RunOn(string stateFile, params string[] args)
    {
        var settings = StandInEngineSettings.FromCommandLine(["/quiet", "/state", stateFile, .. args], DataFile);
        return ManagedBootstrapperApplication.Run(this, settings);
    }

    protected override void OnCreate(CreateEventArgs args)
    {
        Engine = args.Engine;
        Command = args.Command;
    }

    protected override void Run()
    {
        Bundle = new Bundle(File.ReadAllText(DataFile), Engine.GetVariableString("WixBundleVersion"));
        new MirusDetector(this, Engine, Bundle, NullLogger<MirusDetector>.Instance).Detect().GetAwaiter().GetResult();

        var planner = new MirusPlanner(this, Engine, Bundle, NullLogger<MirusPlanner>.Instance);
        try
        {
            Result = new UnattendedInstaller(this, planner, NullLogger<UnattendedInstaller>.Instance)
                .PlanAndApply(Command.Action).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Failure = e;
            Result = ActionResult.Failure;
        }

        Engine.Quit((int)Result);
    }
}
