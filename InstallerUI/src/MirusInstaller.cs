using System;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta;
using InstallerUI.Engine;
using InstallerUI.ViewModels;
using InstallerUI.Views;
using DorneBex.CodeGen;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Templates;

namespace InstallerUI;

/// <summary>
/// Entry point and WPF bootstrapper application for the Mirus bundle.  Supplies
/// the per-action log folders, the Serilog configuration for the bootstrapper's
/// own log, the service registrations and the detector/planner used for the
/// unattended install path.
/// </summary>
public class MirusInstaller : InstallationBootstrapper<App, MainWindow>
{
    #region Constants

    /// <summary>
    /// Log folders are relative to the local application data folder; Path.Combine joins them below
    /// it, so they must never start with a separator or drive.
    /// </summary>
    private const string InstallationLogFolder   = """AllaLix\Mirus\Install""";
    // Name of the engine string variable holding the install folder.
    private const string InstallFolderVariableName = "InstallFolder";
    private const string RepairLogFolder           = """AllaLix\Mirus\Repair""";
    private const string UninstallationLogFolder   = """AllaLix\Mirus\Uninstall""";

    #endregion

    #region Data Members

    /// <summary>
    /// Cached on first read of LogFolder, so Initialize deletes, creates and configures Serilog
    /// against one folder even though the property is read several times.
    /// </summary>
    private string? _logFolder;

    // Date time stamp for this Bootstrapper run
    private static string _timeStamp = null!;

    /// <summary>
    /// Empty means not yet computed; GetLogFileName fills it once and returns the cached name
    /// afterwards.
    /// </summary>
    private string _logFileName = string.Empty;

    #endregion

    #region Construction

    /// <summary>
    /// The host builder is handed to the base class, which later passes it to Initialize for
    /// service registration.
    /// </summary>
    public MirusInstaller(IHostBuilder hostBuilder) : base(hostBuilder) { }

    #endregion

    #region Public Properties

    public WixToolset.BootstrapperApplicationApi.LaunchAction Action { get; set; }

    /// <summary>
    /// Name of the engine variable holding the bundle log path.
    /// </summary>
    private const string WixBundleLogVariableName = "WixBundleLog";

    /// <summary>
    /// True when a bundle log path was supplied.
    /// </summary>
    private bool IsCustomLogPath =>
        !string.IsNullOrEmpty(this.Engine.GetVariableString(WixBundleLogVariableName));

    /// <summary>
    /// The install folder, read from and written to the engine's
    /// <c>InstallFolder</c> string variable; built-in variables in the value
    /// are expanded by <see cref="BurnHelper.InflateBuiltInVariables"/>.
    /// </summary>
    public string InstallFolder
    {
        get
        {
            // The engine may return null or empty; only a non-empty value is expanded, and null is
            // returned as an empty string.
            var value = Engine.GetVariableString(InstallFolderVariableName);

            if(!string.IsNullOrEmpty(value))
            {
                value = BurnHelper.InflateBuiltInVariables(value);
            }

            return value ?? string.Empty;
        }
        // The third argument is passed as false to the engine's string-variable setter.
        set => Engine.SetVariableString(InstallFolderVariableName, value, false);
    }

    /// <summary>
    /// The launch action is read from Command on first access; later changes to Command.Action do
    /// not move the folder.
    /// </summary>
    protected override string LogFolder => _logFolder ??= GetLogDirectory(Command.Action);

    #endregion

    #region Public Methods

    /// <summary>
    /// Computes the directory for the log. When a bundle log path was supplied,
    /// its directory is used. Otherwise a time-stamped folder per launch action
    /// (install, repair or uninstall) below the local application data folder is used.
    /// </summary>
    /// <param name="launchAction"></param>
    /// <returns></returns>
    public string GetLogDirectory(WixToolset.BootstrapperApplicationApi.LaunchAction launchAction)
    {
        // A supplied bundle log wins over the per-action folder, so both logs land side by side,
        // e.g. C:\Logs\setup.log gives C:\Logs.
        var wixLog = this.Engine.GetVariableString(WixBundleLogVariableName);
        if (!string.IsNullOrEmpty(wixLog))
        {
            // GetDirectoryName returns null for a root path; the raw log value is then used as the
            // folder.
            return Path.GetDirectoryName(wixLog) ?? wixLog;
        }

        // Set date time stamp if required
        if (string.IsNullOrEmpty(_timeStamp))
        {
            // Local time, not UTC, so the folder name matches the user's clock.
            var now = DateTime.Now;
            // Fourteen digits with seconds resolution, e.g. 2:05:09 PM on 3 March of some year
            // yields yyyy0303140509; the stamp is static, so every instance in the process shares
            // one folder name per action.
            _timeStamp = now.ToString("yyyyMMddHHmmss");
        }

        string logFolder;
        switch(launchAction)
        {
            case WixToolset.BootstrapperApplicationApi.LaunchAction.Uninstall:
                logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UninstallationLogFolder, _timeStamp);
                break;
            case WixToolset.BootstrapperApplicationApi.LaunchAction.Repair:
                logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RepairLogFolder, _timeStamp);
                break;
            // Install and every other launch action, such as modify or layout, fall through to the
            // install folder.
            default:
                logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallationLogFolder, _timeStamp);
                break;
        }

        return logFolder;
    }

    /// <summary>
    /// Bootstrapper log file name, derived from the bundle log path (basename +
    /// "_BA.txt") so the two logs pair up. Falls back to "Mirus_BA.txt" when no
    /// bundle log path was supplied.
    /// </summary>
    /// <returns></returns>
    public string GetLogFileName()
    {
        // Check if log file name was computed already
        if (!string.IsNullOrEmpty(_logFileName))
        {
            return _logFileName;
        }

        // Example: a bundle log named Setup_001.log gives Setup_001_BA.txt.
        var wixLog = this.Engine.GetVariableString(WixBundleLogVariableName);
        if (!string.IsNullOrEmpty(wixLog))
        {
            var basename = Path.GetFileNameWithoutExtension(wixLog);
            _logFileName = basename + "_BA.txt";
            return _logFileName;
        }

        _logFileName = "Mirus_BA.txt";
        return _logFileName;
    }

    #endregion

    #region Private Methods


    /// <summary>
    /// Must run before the host starts, because UseSerilog picks up the static Log.Logger built
    /// here.
    /// </summary>
    private static void ConfigureSerilog(string logDirectory, string logFileName)
    {
        // ThreadId is padded to two digits and ThreadName is only printed when set, e.g. [07:WPF
        // Dispatcher]; the exception, if any, follows the message on a new line.
        var expressionTemplate = new ExpressionTemplate(
            "{@t:yyyy-MM-dd HH:mm:ss,fff} {@l:u4} [{ThreadId:00}{#if ThreadName is not null}:{ThreadName}{#end}] {#if SourceContext is not null}{SourceContext}: {#end}{@m:lj}\n{@x}",
            theme: null);

        // Serilog is configured directly here since hosting isn't running yet
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Information)
            .Enrich.WithThreadId()
            .Enrich.WithThreadName()
            .WriteTo.File(
                formatter: expressionTemplate,
                path: Path.Combine(logDirectory, logFileName),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                fileSizeLimitBytes: 1073741824, // 1GB
                shared: true,
                retainedFileCountLimit: 31)
            .CreateLogger();
    }

    #endregion

    #region Overrides
    protected override Detector GetDetector()
    {
        return new MirusDetector(this, this.Engine, Bundle, GetLogger<MirusDetector>());
    }

    protected override UnattendedInstaller GetUnattendedInstaller()
    {
        var planner = new MirusPlanner(this, this.Engine, Bundle, GetLogger<MirusPlanner>());
        return new UnattendedInstaller(this, planner, GetLogger<UnattendedInstaller>());
    }

    protected override void Initialize(IHostBuilder hostBuilder)
    {
        // Only IOException is caught; an UnauthorizedAccessException from the delete still
        // propagates out of Initialize.
        try
        {
            // If a bundle log path was supplied, don't wipe its directory.
            if (IsCustomLogPath)
            {
                Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard,
                    "Custom log path detected; skipping log folder cleanup to preserve existing logs.");
            }
            else if (Directory.Exists(LogFolder))
            {
                // Each run starts with an empty log folder; since the folder name carries a
                // seconds stamp, this only clears a folder reused within the same second or by a
                // later call in the same process.
                Directory.Delete(LogFolder, recursive: true);
            }
        }
        catch (IOException e)
        {
            Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Error, e.Message);
        }

        // Runs even if the delete failed, so Serilog always has a directory to write into.
        Directory.CreateDirectory(LogFolder);
        MirusInstaller.ConfigureSerilog(LogFolder, GetLogFileName());

        hostBuilder.ConfigureServices(s =>
        {
            // Registers this instance so services such as the planner and detector can take the
            // bootstrapper by constructor.
            s.AddSingleton(this);
            LorroMexCompositionRoot.Compose(s);
            JsMvvmCompositionRoot.Compose(s);
            JsWpfCompositionRoot.Compose(s);
            AltaCoreCompositionRoot.Compose(s);
            MirusInstallBootStrapperCompositionRoot.Compose(s);

            s.AddViewRegisterer<DorneBexWpfViewRegisterer>();
            s.AddViewRegisterer<HMAltaCoreViewRegisterer>();
            s.AddViewRegisterer<MirusBundleUIViewRegisterer>();

            s.AddHostedService<NotificationService>();
        });

        // Routes Microsoft.Extensions.Logging through the Serilog logger configured above; it must
        // come after ConfigureSerilog.
        hostBuilder.UseSerilog();
        this.Action = Command.Action;
    }

    protected override void WhenDispatcherUnhandledExceptionOccurs(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Log the error so the bootstrapper log captures it, also when the
        // dialog is hidden in quiet runs.
        try
        {
            // Logging is wrapped so a failure to resolve or write the logger never masks the
            // original exception handed to the base handler.
            var logger = GetLogger<MirusInstaller>();
            logger?.LogError(e.Exception, "Dispatcher error");
        }
        catch
        {
        }

        base.WhenDispatcherUnhandledExceptionOccurs(sender, e);
    }

    protected override void WhenUnhandledExceptionOccurs(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject can be a non-Exception object; such objects are not logged but still go
        // to the base handler.
        if (e.ExceptionObject is Exception ex)
        {
            try
            {
                var logger = GetLogger<MirusInstaller>();
                logger?.LogError(ex, "Unhandled exception");
            }
            catch
            {
            }
        }

        base.WhenUnhandledExceptionOccurs(sender, e);
    }

    #endregion

    #region Lifecycle Methods

    internal void RunInstallation()
    {
        WixToolset.BootstrapperApplicationApi.ManagedBootstrapperApplication.Run(this);
    }

    #endregion

    #region Inner classes

    /// <summary>
    /// Singleton <see cref="IAppServiceContainer"/> wrapping the host's
    /// <see cref="IServiceProvider"/>. Every call resolves through the host
    /// container rather than caching instances.
    /// </summary>
    [Injectable<IAppServiceContainer>(InjectAs.Singleton)]
    internal sealed class AppServiceContainer : IAppServiceContainer, IAsyncDisposable
    {
        private readonly IServiceProvider _serviceProvider;

        public AppServiceContainer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        /// <summary>
        /// The root host owns service disposal, so nothing is released here.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // The root host owns service disposal, so this wrapper is intentionally a no-op.
            return ValueTask.CompletedTask;
        }

        /// <inheritdoc />
        public T Get<T>() where T : class
        {
            // Throws when the type is not registered instead of returning null.
            return _serviceProvider.GetRequiredService<T>();
        }

        /// <inheritdoc />
        public object Get(Type type)
        {
            return _serviceProvider.GetRequiredService(type);
        }
    }

    /// <summary>
    /// Application shell registered as <see cref="IApplication"/>; registers
    /// itself as <c>Mvvm.Current</c> when constructed.
    /// </summary>
    [Injectable<IApplication>(InjectAs.Singleton)]
    internal sealed class DispatcherApplication : ELBELIA.Alta.DispatcherApplication
    {
        public DispatcherApplication(IAppServiceContainer container, IAsyncDispatcher dispatcher)
            : base(container, dispatcher)
        {
            // Sets a process-wide static; the last constructed instance wins.
            Mvvm.Current = this;
        }
    }


    /// <summary>
    /// Singleton <see cref="IAsyncApplicationServiceProvider"/> wrapping the host's
    /// <see cref="IServiceProvider"/>. Forwards every call back into the root
    /// <see cref="IServiceProvider"/> rather than caching instances locally.
    /// </summary>
    [Injectable<IAsyncApplicationServiceProvider>(InjectAs.Singleton)]
    internal sealed class ApplicationServiceProvider : IAsyncApplicationServiceProvider, IApplicationServiceProvider, IServiceProvider
    {
        private readonly IServiceProvider _serviceProvider;
        private ApplicationDispatcher? _dispatcher;

        public ApplicationServiceProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }
        
        /// <inheritdoc />
        IDispatcher IApplicationServiceProvider.Dispatcher => Dispatcher;

        /// <inheritdoc />
        public T GetService<T>() where T : class
        {
            return _serviceProvider.GetRequiredService<T>();
        }

        /// <inheritdoc />
        public object GetService(Type type)
        {
            return _serviceProvider.GetRequiredService(type);
        }

        /// <summary>
        /// Created lazily on first access and then reused for the lifetime of this singleton.
        /// </summary>
        public IAsyncDispatcher Dispatcher => _dispatcher ??= new ApplicationDispatcher();

    }

    /// <summary>
    /// WPF service called with the constructed WPF <see cref="Application"/>.
    /// Initializes the application's components and, for full or passive display,
    /// binds the main window to its view model and registers the views.
    /// </summary>
    [Injectable<IWpfService>(InjectAs.Singleton)]
    internal sealed class AppConfigurer : IWpfService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly WixToolset.BootstrapperApplicationApi.IBootstrapperCommand _bootstrapperCommand;

        public AppConfigurer(IServiceProvider serviceProvider,
                             WixToolset.BootstrapperApplicationApi.IBootstrapperCommand bootstrapperCommand)
        {
            _serviceProvider = serviceProvider;
            _bootstrapperCommand = bootstrapperCommand;
        }

        public void Initialize(Application application)
        {
            // Names the thread so the ThreadName enricher shows it in every log line from the UI
            // thread.
            Thread.CurrentThread.Name = "WPF Dispatcher";
            ((App)application).InitializeComponent();

            // Quiet and silent runs get no window or views; only component initialization happens.
            if(_bootstrapperCommand.Display != WixToolset.BootstrapperApplicationApi.Display.Full && 
               _bootstrapperCommand.Display != WixToolset.BootstrapperApplicationApi.Display.Passive)
            {
                return;
            }

            var window = _serviceProvider.GetRequiredService<InstallerUI.Views.MainWindow>();
            // The window must be bound before views are registered, matching the order the
            // registerers expect the navigator to be ready.
            var viewModel = _serviceProvider.GetRequiredService<IViewModelLocator>().GetViewModel<InstallerUI.ViewModels.MainWindowViewModel>(ViewContext.Application, true, null);
            window.BindViewModel(viewModel);

            var navigator = _serviceProvider.GetRequiredService<IViewFactory>();
            var registerers = _serviceProvider.GetServices<IViewRegisterer>();
            foreach (var r in registerers)
            {
                r.RegisterViews(navigator);
            }
        }
    }

    /// <summary>
    /// Long-lived background service that subscribes to notification and
    /// navigation-failure events and logs them until the host stops or a
    /// shutdown is confirmed.
    /// </summary>
    [Localizable(false)]
    private sealed class NotificationService : BackgroundService
    {
        private readonly ILogger<NotificationService> _logger;

        public NotificationService(ILogger<NotificationService> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            NotificationHub.UserNotificationRequest += OnUserNotificationRequested;
            NotificationHub.ToastNotificationRequest += OnToastNotificationRequested;
            WeakReferenceMessenger.Default.RegisterSafe<NotificationMessage>(this, OnShutDownRequested);
            ScreenChangerHub.ScreenRequestFailed += WhenScreenRequestFails;

            try
            {
                // Keeps the subscriptions alive until the host stops; the cancellation is expected
                // and swallowed.
                await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Host shutdown signalled.
            }
            finally
            {
                // Handlers are removed in finally so they are detached on shutdown; removing an
                // already removed handler does nothing, so this is harmless after
                // OnShutDownRequested ran.
                NotificationHub.UserNotificationRequest -= OnUserNotificationRequested;
                NotificationHub.ToastNotificationRequest -= OnToastNotificationRequested;
                WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
                ScreenChangerHub.ScreenRequestFailed -= WhenScreenRequestFails;
            }
        }

        private void WhenScreenRequestFails(object sender, ScreenRequestFailedEventArgs e)
        {
            // Strips suffixes from the message type name, e.g. SettingsViewModelMessage becomes
            // Settings; every occurrence is removed, not only trailing ones.
            var screenName = e.Request.Message.GetType().Name
                .Replace("ViewModel", string.Empty)
                .Replace("View", string.Empty)
                .Replace("Message", string.Empty);

            _logger.LogError(e.ExceptionDispatchInfo.SourceException, "The {Screen} screen could not be displayed", screenName);

            UserNotificationPost.SendError("The " + screenName + " screen could not be displayed", "Navigation Failed");
        }

        private void OnShutDownRequested(object recipient, NotificationMessage message)
        {
            // Only the exact text ConfirmShutdown detaches the handlers; other notification
            // messages are ignored.
            if(message.Notification != "ConfirmShutdown")
            {
                return;
            }

            NotificationHub.UserNotificationRequest -= OnUserNotificationRequested;
            NotificationHub.ToastNotificationRequest -= OnToastNotificationRequested;
            WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
            ScreenChangerHub.ScreenRequestFailed -= WhenScreenRequestFails;
        }

        /// <summary>
        /// Logs toast notifications.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnToastNotificationRequested(object sender, NotificationEventArgs<ToastNotification> e)
        {
            // Toasts are logged one level below their severity; errors become warnings and
            // warnings become information.
            if (e.Notification.Severity == NotificationSeverity.Error)
            {
                _logger.LogWarning("TOAST NOTIFICATION: {0}", e.Notification.Caption);
                _logger.LogWarning("TOAST NOTIFICATION MSG: {0}", e.Notification.Message);
            }
            else if (e.Notification.Severity == NotificationSeverity.Warning)
            {
                _logger.LogInformation("TOAST NOTIFICATION: {0}", e.Notification.Caption);
                _logger.LogInformation("TOAST NOTIFICATION MSG: {0}", e.Notification.Message);
            }
            else
            {
                _logger.LogInformation("TOAST NOTIFICATION: {0}", e.Notification.Caption);
                _logger.LogInformation("TOAST NOTIFICATION MSG: {0}", e.Notification.Message);
            }
        }

        /// <summary>
        /// Logs user notifications and plays a sound for warnings and errors.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUserNotificationRequested(object sender, NotificationEventArgs<UserNotification> e)
        {
            // Warnings play the Hand sound and errors the Asterisk sound; other severities are
            // logged without a sound.
            switch (e.Notification.Severity)
            {
                case NotificationSeverity.Warning:
                    _logger.LogInformation("WARN NOTIFICATION: {0}", e.Notification.Caption);
                    _logger.LogWarning("WARN NOTIFICATION MSG: {0}", e.Notification.Message);
                    SystemSounds.Hand.Play();
                    break;
                case NotificationSeverity.Error:
                    _logger.LogWarning("ERROR NOTIFICATION: {0}", e.Notification.Caption);
                    _logger.LogWarning("ERROR NOTIFICATION MSG: {0}", e.Notification.Message);
                    SystemSounds.Asterisk.Play();
                    break;
                // Default or Information/Question/etc...
                default:
                    _logger.LogInformation("USER NOTIFICATION: {0}", e.Notification.Caption);
                    _logger.LogInformation("USER NOTIFICATION MSG: {0}", e.Notification.Message);
                    break;
            }
        }
    }

    #endregion
}

#region Product service implementations

/// <summary>
/// Product <see cref="InstallerUI.Engine.Planner"/> that logs each planning
/// event after the base handling.
/// </summary>
public class MirusPlanner : Planner
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public MirusPlanner(
        WixToolset.BootstrapperApplicationApi.BootstrapperApplication bootstrapper,
        WixToolset.BootstrapperApplicationApi.IEngine engine,
        Bundle bundle,
        ILogger<MirusPlanner> logger)
        : base(bootstrapper, engine, bundle)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override void WhenPlanBegins(object sender, WixToolset.BootstrapperApplicationApi.PlanBeginEventArgs e)
    {
        // The base handling runs first, so the values logged are those after it has processed the
        // event.
        base.WhenPlanBegins(sender, e);
        _logger.LogInformation("Planning started.");
        _logger.LogInformation("Package count: {0}", e.PackageCount);
    }

    protected override void WhenPlanIsComplete(object sender, WixToolset.BootstrapperApplicationApi.PlanCompleteEventArgs e)
    {
        base.WhenPlanIsComplete(sender, e);
        _logger.LogInformation("Planning complete.");
        _logger.LogInformation("Plan Status: {0}", e.Status);
    }

    protected override void WhenPlanPackageBegin(object sender, WixToolset.BootstrapperApplicationApi.PlanPackageBeginEventArgs e)
    {
        base.WhenPlanPackageBegin(sender, e);
        _logger.LogInformation("Planning for {0} package started.", e.PackageId);
        _logger.LogInformation("Package State: {0}", e.State);
        _logger.LogInformation("Package Result: {0}", e.HResult);
    }

    protected override void WhenPlanPackageComplete(object sender, WixToolset.BootstrapperApplicationApi.PlanPackageCompleteEventArgs e)
    {
        base.WhenPlanPackageComplete(sender, e);
        _logger.LogInformation("Planning for {0} package complete.", e.PackageId);
        _logger.LogInformation("Requested State: {0}", e.Requested);
        _logger.LogInformation("Status: {0}", e.Status);
    }

    protected override void WhenPlanRelatedBundle(object sender, WixToolset.BootstrapperApplicationApi.PlanRelatedBundleEventArgs e)
    {
        base.WhenPlanRelatedBundle(sender, e);
        _logger.LogInformation("Planning related bundle {0}", e.BundleId);
        _logger.LogInformation("Related Bundle State {0}", e.State);
        _logger.LogInformation("Result {0}", e.HResult);
    }
}

#endregion
