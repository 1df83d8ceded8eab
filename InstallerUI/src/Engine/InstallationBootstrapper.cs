/*
 * Hosts a WPF installer UI inside the WiX bootstrapper using the .NET generic host. The engine
 * first calls OnCreate to hand over the engine and command. Run then parses the bundle data, marks
 * optional features for install, registers the bundle objects and the detection and unattended
 * services, and picks a windowed or unattended WPF setup from the display mode. After the host
 * stops, logs are copied and the engine exits with the recorded result. A shared
 * InstallResultHelper carries that result: detection, unattended installation, exception handlers
 * and callers of TrySetInstallResult all write to it, and only the first value written is kept.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using AsyncAwaitBestPractices;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;
using LogLevel = WixToolset.BootstrapperApplicationApi.LogLevel;

namespace InstallerUI.Engine
{
    /// <summary>
    /// Provides a handy base for any third party to create an UI installer.
    /// </summary>
    public abstract class InstallationBootstrapper<TApp, TWindow> : BootstrapperApplication, IInstallationBootstrapper
        where TApp : Application
        where TWindow : Window, IWpfShell
    {
        /// <summary>
        /// Run opens this file from RunningDirectory, and its contents become the Bundle.
        /// </summary>
        private const string ApplicationDataFileName = "BootstrapperApplicationData.xml";

        /// <summary>
        /// Supplied by the derived class, adjusted by Initialize, then configured further in Run
        /// before it is built.
        /// </summary>
        private readonly IHostBuilder _hostBuilder;

        /// <summary>
        /// This one instance is registered as a DI singleton, so the hosted services and this class
        /// read and write the same result.
        /// </summary>
        private readonly InstallResultHelper _resultHelper;

        /// <summary>
        /// Evaluated once, on the first read of WindowHandle, and cached after that.
        /// </summary>
        private readonly Lazy<IntPtr> _windowHandle;

        /// <summary>
        /// Stays null until Run builds the host; GetLogger needs it set, and the exception handlers
        /// use null-conditional access to cope with it being unset.
        /// </summary>
        private IHost _host;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="hostBuilder">Requires to have a IHostBuilder configured</param>
        protected InstallationBootstrapper(IHostBuilder hostBuilder)
        {
            // A null builder is rejected here, so Run never has to check for it.
            _hostBuilder = hostBuilder ?? throw new ArgumentNullException(nameof(hostBuilder));
            _resultHelper = new InstallResultHelper();
            // Uses the WPF main window's handle if one exists; otherwise it creates a DummyWindow
            // on the UI dispatcher, so dialogs still get an owner when no window is shown.
            _windowHandle = new Lazy<IntPtr>(() =>
                TryFindMainWindow(out IntPtr ptr) ? ptr : Application.Current.Dispatcher.Invoke(DummyWindow.Create).WindowHandle);
        }

        /// <summary>
        /// Represents the result of wix-installation
        /// </summary>
        public ActionResult InstallResult => _resultHelper.Result ?? ActionResult.NotExecuted;

        /// <summary>
        /// The root installer directory
        /// </summary>
        public string RunningDirectory { get; private set; }

        /// <summary>
        /// Assigned in Run from the parsed application data file, so it is null before Run reaches
        /// that point.
        /// </summary>
        public Bundle Bundle { get; private set; }

        /// <summary>
        /// Engine and Command are assigned in OnCreate, which runs before Run.
        /// </summary>
        public IBootstrapperCommand Command { get; private set; }

        public IEngine Engine { get; private set; }

        /// <summary>
        /// The first read may create a window on the UI thread through the lazy factory.
        /// </summary>
        public IntPtr WindowHandle => _windowHandle.Value;

        /// <summary>
        /// Path to where logs can be copied after installation
        /// </summary>
        protected abstract string LogFolder { get; }

        /// <summary>
        /// Used by StartInstallation; unlike WindowHandle, it has no DummyWindow fallback and
        /// throws instead.
        /// </summary>
        private static IntPtr FindMainWindow()
        {
            if (!TryFindMainWindow(out var handle))
            {
                // Thrown when there is no WPF application, no main window, or a zero handle.
                throw new InvalidOperationException("Couldn't find the main window");
            }

            return handle;
        }

        /// <summary>
        /// Installer used when started with switch /quiet or /passive
        /// </summary>
        /// <returns>The installer used for unattended execution</returns>
        protected abstract UnattendedInstaller GetUnattendedInstaller();

        /// <summary>
        /// Detects per package if an installation is required
        /// </summary>
        /// <returns>Detector object</returns>
        protected abstract Detector GetDetector();

        /// <summary>
        /// Extra modifications on the host builder to your specific needs
        /// </summary>
        /// <param name="hostBuilder">The host builder</param>
        protected abstract void Initialize(IHostBuilder hostBuilder);

        /// <summary>
        /// Expose the logger from the wix-engine to help logging your custom UI scenario
        /// </summary>
        /// <param name="level">The level to show in the wix log file</param>
        /// <param name="message">The message to log to the wix log file</param>
        public void LogToEngine(LogLevel level, string message)
        {
            // Needs Engine, so it can only be called after OnCreate.
            Engine.Log(level, message);
        }

        /// <summary>
        /// Starts the installation process using the provided planner.
        /// </summary>
        public void StartInstallation(Planner planner, LaunchAction action)
        {
            // The main window's handle is passed to the engine, so this call needs a main window
            // and throws without one.
            Engine.PlanAndApply(planner, action, FindMainWindow());
        }

        /// <summary>
        /// Sets the <see cref="InstallResult" />
        /// </summary>
        /// <param name="result">The result value</param>
        public void TrySetInstallResult(ActionResult result)
        {
            // Has no effect once a result has already been recorded.
            _resultHelper.TrySetResult(result);
        }

        /// <summary>
        /// Valid only after Run has built the host; before that _host is null.
        /// </summary>
        protected ILogger GetLogger(string category)
        {
            return _host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger(category);
        }

        protected ILogger<T> GetLogger<T>()
        {
            return _host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger<T>();
        }

        /// <summary>
        /// Calls the base first, then keeps the engine and command that Run and the services read.
        /// </summary>
        protected override void OnCreate(CreateEventArgs args)
        {
            base.OnCreate(args);
            Engine = args.Engine;
            Command = args.Command;
        }

        protected override void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args)
        {
            // Answers every files-in-use prompt with Ok without showing anything to the user.
            args.Result = Result.Ok;
        }

        protected override void Run()
        {
            // Registered first, so a crash anywhere later in Run records Failure and asks the host
            // to stop.
            AppDomain.CurrentDomain.UnhandledException += WhenUnhandledExceptionOccurs;
            RunningDirectory = AppContext.BaseDirectory;

            // Runs after RunningDirectory is set, so the derived class can read it while adjusting
            // the builder.
            Initialize(_hostBuilder);

            if (string.IsNullOrEmpty(RunningDirectory))
            {
                Engine.Log(LogLevel.Error, "The running directory could not be determined.");
                // Quits with the same code used for a parse failure and returns before the host or
                // the finally block are reached.
                Engine.Quit(1603);

                return;
            }

            Engine.Log(LogLevel.Verbose, "Parsing bootstrapper application data.");
            var filePath = Path.Combine(RunningDirectory, ApplicationDataFileName);
            using (var reader = File.OpenText(filePath))
            {
                var xml = reader.ReadToEnd();

                try
                {
                    // If the engine has no bundle version variable, "0.0" is passed to the Bundle
                    // constructor instead.
                    if (!Engine.TryGetStringVariable("WixBundleVersion", out var version))
                    {
                        version = "0.0";
                    }
                    Bundle = new Bundle(xml, version);
                }
                catch (Exception e)
                {
                    // Errors from reading the version or parsing the XML are logged and end the
                    // run without starting the host.
                    Engine.Log(LogLevel.Error, e.ToString());
                    Engine.Quit(1603);

                    return;
                }
            }

            foreach (var feature in Bundle.OptionalFeatures)
            {
                // For example, when installing, a feature not yet present is requested as Local;
                // when modifying, a feature already Local stays requested as Local. Any other
                // combination keeps its existing request.
                if ((feature.CurrentState != FeatureState.Local && Command.Action == LaunchAction.Install)
                    || (feature.CurrentState == FeatureState.Local && Command.Action == LaunchAction.Modify))
                {
                    feature.RequestedInstallState = FeatureState.Local;
                }
            }

            // Detector and UnattendedInstaller come from factories, so the abstract getters run
            // only when the container first resolves them. The hosted services start in the order
            // they are registered.
            _hostBuilder.ConfigureServices(s =>
            {
                s.AddSingleton(_resultHelper);
                s.AddSingleton(_ => GetDetector());
                s.AddSingleton(_ => GetUnattendedInstaller());
                s.AddHostedService<StartupInfoProvider>();
                s.AddHostedService<DetectorService>();
                s.AddSingleton(Command);
                s.AddSingleton(Bundle);
                s.AddSingleton(Engine);
            });

            // Full and Passive show the TWindow shell, with the host's lifetime tied to WPF. Every
            // other display mode starts the WPF application without a window and adds the
            // unattended installation service.
            switch (Command.Display)
            {
                case Display.Full:
                case Display.Passive:
                {
                    _hostBuilder.ConfigureWpf(b => b.UseApplication<TApp>().UseWindow<TWindow>());
                    _hostBuilder.UseWpfLifetime();
                    break;
                }
                default:
                {
                    _hostBuilder.ConfigureWpf(b => b.UseApplication<TApp>());
                    _hostBuilder.ConfigureServices(s => s.AddHostedService<UnattendedInstallationService>());
                    break;
                }
            }

            try
            {
                // Run blocks until something calls StopApplication or WPF shuts down.
                _host = _hostBuilder.Build();
                _host.Run();
            }
            finally
            {
                // The finally block also runs if Build or Run throws, so logs are still copied and
                // the engine always gets a quit code. That code is the first recorded result, or
                // NotExecuted if none was recorded.
                CopyLogs();
                Engine.Quit((int)(_resultHelper.Result ?? ActionResult.NotExecuted));
            }
        }

        /// <summary>
        /// Records Failure first, so it wins over any later result, then stops the host if it has
        /// been built.
        /// </summary>
        protected virtual void WhenDispatcherUnhandledExceptionOccurs(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _resultHelper.TrySetResult(ActionResult.Failure);
            _host?.Services.GetRequiredService<IHostApplicationLifetime>()?.StopApplication();
        }

        /// <summary>
        /// Records Failure and stops the host if it exists; runs from the AppDomain handler added
        /// at the start of Run.
        /// </summary>
        protected virtual void WhenUnhandledExceptionOccurs(object sender, UnhandledExceptionEventArgs e)
        {
            _resultHelper.TrySetResult(ActionResult.Failure);
            _host?.Services.GetRequiredService<IHostApplicationLifetime>()?.StopApplication();
        }

        /// <summary>
        /// The default location of logs is dependent on the installation mode of the bundle's packages, copy them to the specified folder
        /// </summary>
        private void CopyLogs()
        {
            try
            {
                // CreateDirectory is only reached when the folder is missing.
                if (!Directory.Exists(LogFolder))
                {
                    Directory.CreateDirectory(LogFolder);
                }

                // For example, a package with Id "Core" adds the variables "WixBundleLog_Core" and
                // "WixBundleRollbackLog_Core" after the main bundle log.
                var logVariables = new System.Collections.Generic.List<string> { "WixBundleLog" };
                foreach (var package in Bundle.AllPackages)
                {
                    logVariables.Add($"WixBundleLog_{package.Id}");
                    logVariables.Add($"WixBundleRollbackLog_{package.Id}");
                }

                foreach (var variable in logVariables)
                {
                    // Variables that are not set, or that name a file that does not exist, are
                    // skipped.
                    if (Engine.TryGetStringVariable(variable, out string logFile) && File.Exists(logFile))
                    {
                        var log = new FileInfo(logFile);
                        // The file keeps its own name and overwrites any copy already in
                        // LogFolder.
                        log.CopyTo(Path.Combine(LogFolder, log.Name), true);
                    }
                }
            }
            catch
            {
                // Ignore
            }
        }

        private static bool TryFindMainWindow(out IntPtr handle)
        {
            // Returns false when no WPF application or dispatcher exists yet, for example before
            // the host has started WPF.
            if (Application.Current?.Dispatcher == null)
            {
                handle = IntPtr.Zero;
                return false;
            }

            // MainWindow belongs to the UI thread, so it is read through the dispatcher.
            // EnsureHandle creates the HWND even if the window has not been shown yet.
            handle = Application.Current.Dispatcher.Invoke(() =>
                Application.Current.MainWindow == null
                    ? IntPtr.Zero
                    : new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle());

            return handle != IntPtr.Zero;
        }

        /// <summary>
        /// Keeps only the first result. For example, Failure followed by Success leaves Failure,
        /// because a later value replaces only a null.
        /// </summary>
        private sealed class InstallResultHelper
        {
            public ActionResult? Result { get; private set; }

            public void TrySetResult(ActionResult result)
            {
                var value = Result ?? result;
                Result = value;
            }
        }

        /// <summary>
        /// Logs the launch action, display mode and resume type once, when the host starts.
        /// </summary>
        private sealed class StartupInfoProvider : IHostedService
        {
            private readonly IBootstrapperCommand _command;

            private readonly ILogger<StartupInfoProvider> _logger;

            public StartupInfoProvider(IBootstrapperCommand command, ILogger<StartupInfoProvider> logger)
            {
                _command = command ?? throw new ArgumentNullException(nameof(command));
                _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            }

            public Task StartAsync(CancellationToken cancellationToken)
            {
                _logger.LogInformation("Installer starting {LaunchAction} {Display} {Resume}", _command.Action, _command.Display,
                    _command.Resume);
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        private sealed class DetectorService : IHostedService
        {
            private readonly IHostApplicationLifetime _applicationLifetime;

            private readonly Detector _detector;

            private readonly ILogger<DetectorService> _logger;

            private readonly InstallResultHelper _resultHelper;

            public DetectorService(Detector detector, InstallResultHelper resultHelper, IHostApplicationLifetime applicationLifetime, ILogger<DetectorService> logger)
            {
                _detector = detector ?? throw new ArgumentNullException(nameof(detector));
                _resultHelper = resultHelper ?? throw new ArgumentNullException(nameof(resultHelper));
                _applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
                _logger = logger;
            }

            /// <summary>
            /// Detection runs on the thread pool, so StartAsync returns at once and host startup is
            /// not delayed.
            /// </summary>
            public Task StartAsync(CancellationToken cancellationToken)
            {
                _logger.LogInformation("Starting detection");

                Task.Run(() => _detector.Detect(), cancellationToken)
                    .SafeFireAndForget(error =>
                    {
                        // When detection fails, Failure is recorded and the host stops. Successful
                        // detection leaves the host running.
                        _logger.LogError(error, "Detection failed");
                        _resultHelper.TrySetResult(ActionResult.Failure);
                        _applicationLifetime.StopApplication();
                    }, continueOnCapturedContext: false);
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        private sealed class UnattendedInstallationService : IHostedService
        {
            private readonly IHostApplicationLifetime _applicationLifetime;

            private readonly IBootstrapperCommand _command;

            private readonly Detector _detector;

            private readonly ILogger<UnattendedInstallationService> _logger;

            private readonly InstallResultHelper _resultHelper;

            private readonly UnattendedInstaller _unattendedInstaller;

            public UnattendedInstallationService(UnattendedInstaller unattendedInstaller, Detector detector,
                IBootstrapperCommand command, InstallResultHelper resultHelper, IHostApplicationLifetime applicationLifetime,
                ILogger<UnattendedInstallationService> logger)
            {
                _unattendedInstaller = unattendedInstaller ?? throw new ArgumentNullException(nameof(unattendedInstaller));
                _detector = detector ?? throw new ArgumentNullException(nameof(detector));
                _command = command ?? throw new ArgumentNullException(nameof(command));
                _resultHelper = resultHelper ?? throw new ArgumentNullException(nameof(resultHelper));
                _applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
                _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            }

            /// <summary>
            /// Returns at once; the installation continues in the background until it stops the
            /// host.
            /// </summary>
            public Task StartAsync(CancellationToken cancellationToken)
            {
                Task.Run(async () =>
                    {
                        try
                        {
                            // Waits for the detection that the detector service started before
                            // planning.
                            await _detector.WaitForDetection();
                            var result = await _unattendedInstaller.PlanAndApply(_command.Action);
                            // The installer's own result is recorded only if no earlier result
                            // exists; the host is then stopped, which ends Run.
                            _resultHelper.TrySetResult(result);
                            _applicationLifetime.StopApplication();
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Unattended installation failed");
                            _resultHelper.TrySetResult(ActionResult.Failure);
                            _applicationLifetime.StopApplication();
                        }
                    }, cancellationToken)
                    .SafeFireAndForget(error =>
                    {
                        _logger.LogError(error, "Unattended installation failed");
                        _resultHelper.TrySetResult(ActionResult.Failure);
                        _applicationLifetime.StopApplication();
                    }, continueOnCapturedContext: false);
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }
    }
}
