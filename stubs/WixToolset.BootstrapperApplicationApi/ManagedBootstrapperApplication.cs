// Stand-in for WixToolset.BootstrapperApplicationApi's ManagedBootstrapperApplication: runs a bootstrapper application, here on the stand-in engine.
namespace WixToolset.BootstrapperApplicationApi;

public static class ManagedBootstrapperApplication
{
    /// <summary>
    /// Runs <paramref name="application"/> on a <see cref="StandInEngine"/> set from this process's
    /// command line and the BootstrapperApplicationData.xml beside the program; the process exit
    /// code becomes the code the application quit with.
    /// </summary>
    public static void Run(BootstrapperApplication application)
    {
        var settings = StandInEngineSettings.FromCommandLine(Environment.GetCommandLineArgs().Skip(1),
            Path.Combine(AppContext.BaseDirectory, "BootstrapperApplicationData.xml"));
        Environment.ExitCode = Run(application, settings);
    }

    /// <summary>Creates the application with a stand-in engine and command from <paramref name="settings"/>, runs it and returns its exit code.</summary>
    public static int Run(BootstrapperApplication application, StandInEngineSettings settings)
    {
        var engine = new StandInEngine(application, settings);
        application.OnCreate(new CreateEventArgs(engine, new BootstrapperCommand(settings.Action, settings.Display, settings.Resume)));
        application.Run();
        return engine.ExitCode;
    }
}
