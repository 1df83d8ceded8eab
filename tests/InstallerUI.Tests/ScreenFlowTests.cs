/*
 * Walks three installer screens' view models against a navigator that records each section it is
 * asked to leave. The EULA screen's Next stays disabled until the licence is accepted. The prepare
 * screen moves on only once the detector has finished. The exit screen shows the message it was
 * sent. The detector runs on StandInEngine with a fresh state file in the temp folder, so the
 * bundle's package is detected as absent.
 */
using System.Collections.Concurrent;
using InstallerUI;
using InstallerUI.Engine;
using InstallerUI.Messaging;
using InstallerUI.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using WixToolset.BootstrapperApplicationApi;

public sealed class ScreenFlowTests
{
    [Fact]
    public async Task Screens_EulaWaitsForAcceptance_PrepareWaitsForDetection_ExitShowsItsMessage()
    {
        var navigator = new RecordingNavigator();

        var eula = new EulaViewModel(navigator, NullLoggerFactory.Instance);
        Assert.False(eula.GoNextCommand.CanExecute(null));
        eula.EulaAccepted = true;
        Assert.True(eula.GoNextCommand.CanExecute(null));
        await eula.GoNextCommand.ExecuteAsync(null);
        Assert.Equal(["Eula"], navigator.Sections);

        var app = new QuietBootstrapper();
        var engine = new StandInEngine(app, StandInEngineSettings.FromCommandLine(["/state", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".state")], QuietBootstrapper.DataFile));
        var bundle = new Bundle(File.ReadAllText(QuietBootstrapper.DataFile), "1.0.0.0");
        var detector = new MirusDetector(app, engine, bundle, NullLogger<MirusDetector>.Instance);
        var prepare = new InstallPrepareViewModel(detector, navigator, NullLoggerFactory.Instance);

        await prepare.OnAppeared(new InstallPrepareMessage());
        // This gives the prepare screen time to move on by itself, which it must not do because
        // detection has not run yet.
        await Task.Delay(100);
        Assert.Equal(["Eula"], navigator.Sections);
        Assert.False(prepare.GoNextCommand.CanExecute(null));

        await detector.Detect();
        // Polls up to five seconds for DetectionComplete instead of asserting it straight after
        // Detect returns.
        Assert.True(SpinWait.SpinUntil(() => prepare.DetectionComplete, TimeSpan.FromSeconds(5)));
        Assert.Equal(["Eula", "Prepare"], navigator.Sections);
        Assert.Equal(PackageState.Absent, bundle.AllPackages[0].CurrentState);

        var exit = new ExitViewModel(navigator, NullLoggerFactory.Instance);
        await exit.OnAppeared(new ExitMessage("Installation failed."));
        Assert.Equal("Installation failed.", exit.ExitMessage);
        await exit.GoNextCommand.ExecuteAsync(null);
        Assert.Equal(["Eula", "Prepare", "Exit"], navigator.Sections);
    }

    private sealed class RecordingNavigator : IInstallationNavigator
    {
        /// <summary>
        /// A concurrent queue is used because sections may be recorded from whichever thread a view
        /// model continues on; Sections copies the queue in enqueue order.
        /// </summary>
        private readonly ConcurrentQueue<string> _sections = new();

        public string[] Sections => [.. _sections];

        public Task GoToNextSection(string currentSection)
        {
            _sections.Enqueue(currentSection);
            return Task.CompletedTask;
        }

        public Task ShowError(string errorMessage)
        {
            _sections.Enqueue("Error: " + errorMessage);
            return Task.CompletedTask;
        }

        public Task Start() => Task.CompletedTask;
    }
}
