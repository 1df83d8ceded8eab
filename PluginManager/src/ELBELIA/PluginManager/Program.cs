/*
 * Starts a WPF plugin manager on the .NET generic host. Main first sets up Serilog and a
 * short-lived logger factory so that command-line handling can log, and it may end the process
 * right there. Otherwise it layers configuration, registers the App and MainWindow, composes
 * services from several composition roots and runs until the WPF lifetime ends, flushing logs on
 * the way out. The nested container and service-provider classes wrap the host's IServiceProvider.
 * AppConfigurer wires the App, main window and view registerers once WPF starts.
 * NotificationService listens to static notification hubs while the host runs.
 */
using System.ComponentModel;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using DorneBex.Core;
using DorneBex.CodeGen;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using ELBELIA.Alta;
using ELBELIA.Plugins;
using ELBELIA.PluginManager.Views;
using ELBELIA.PluginManager.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace ELBELIA.PluginManager;

public static class Program
{
    private const string AppSettingsFilePrefix = "appsettings";

    private const string HostSettingsFile = "hostsettings.json";

    private const string Prefix = "MIRUS_PLUGINMANAGER_";

    public static async Task Main(string[] args)
    {
        // Serilog is set up before anything else so that argument handling and host building can
        // already write to the vendor log folder.
        UnifiedLogging.ConfigureSerilog(PluginManagerPaths.Current.GetSpecialPath(PluginManagerPaths.SpecialPath.CommonAppDataLocalLogsVendor), "PluginManager", false);

        string[] filteredArgs;

        using var bootstrapLoggerFactory = LoggerFactory.Create(builder =>
        {
            // A null logger makes the provider use the static Log.Logger. dispose: false keeps the
            // global logger alive when this bootstrap factory is disposed, because the host reuses
            // that logger later.
            builder.AddSerilog(logger: null, dispose: false);
        });

        (bool shouldContinue, int exitCode, filteredArgs) =
            CliHandler.HandleArguments(args, bootstrapLoggerFactory);

        // When the argument handler says not to continue, logs are flushed first because
        // Environment.Exit ends the process and any buffered Serilog events would be lost.
        if (!shouldContinue)
        {
            await Log.CloseAndFlushAsync();
            Environment.Exit(exitCode);
            return;
        }

        // ConfigureLogging and ConfigureConfiguration here are the private extension methods
        // further down, not the framework overloads.
        var host = new HostBuilder()
            .ConfigureLogging()
            .ConfigureConfiguration(filteredArgs)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureWpf(wpfBuilder =>
            {
                wpfBuilder.UseApplication<App>();
                wpfBuilder.UseWindow<MainWindow>();
            })
            .ConfigureServices(collection =>
            {
                // All roots register into one collection. If two roots register the same service
                // type, GetRequiredService returns the last registration, so this order can
                // matter.
                LorroMexCompositionRoot.Compose(collection);
                JsMvvmCompositionRoot.Compose(collection);
                JsWpfCompositionRoot.Compose(collection);
                AltaCoreCompositionRoot.Compose(collection);
                HmPluginsCompositionRoot.Compose(collection);
                PluginManagerCompositionRoot.Compose(collection);
                PluginInstaller.PluginInstallerCompositionRoot.Compose(collection);
                collection.AddViewRegisterer<DorneBexWpfViewRegisterer>();
                collection.AddViewRegisterer<HMAltaCoreViewRegisterer>();
                collection.AddViewRegisterer<PluginManagerViewRegisterer>();
                collection.AddHostedService<NotificationService>();
                // This runs inside the ConfigureServices callback, so it executes during Build(),
                // before the host starts.
                ELBELIA.Plugins.NoteTakingServicePluginCreator.EnsureManifestExists();
            })
            .UseWpfLifetime()
            .Build();

        try
        {
            // With the WPF lifetime, RunAsync returns when the application shuts down. The finally
            // block flushes logs even if the run throws.
            await host.RunAsync();
        }
        finally
        {
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// Later sources override earlier ones. Command-line arguments beat prefixed environment
    /// variables, which beat the JSON files. AddEnvironmentVariables strips the prefix, so
    /// MIRUS_PLUGINMANAGER_Logging__LogLevel__Default becomes the key Logging:LogLevel:Default.
    /// </summary>
    [Localizable(false)]
    private static IHostBuilder ConfigureConfiguration(this IHostBuilder hostBuilder, string[] args)
    {
        return hostBuilder.ConfigureHostConfiguration(configHost =>
        {
            configHost.SetBasePath(AppContext.BaseDirectory);
            configHost.AddJsonFile(HostSettingsFile, optional: true);
            configHost.AddEnvironmentVariables(Prefix);
            configHost.AddCommandLine(args);
        }).ConfigureAppConfiguration((hostContext, configApp) =>
        {
            // Host configuration is already part of the app configuration, so the environment name
            // chosen in hostsettings.json, in an environment variable or on the command line
            // selects the file below. For example, environment "Development" loads
            // appsettings.Development.json.
            configApp.AddJsonFile("appsettings.json", optional: true);
            if (!string.IsNullOrEmpty(hostContext.HostingEnvironment.EnvironmentName))
            {
                configApp.AddJsonFile($"appsettings.{hostContext.HostingEnvironment.EnvironmentName}.json",
                    optional: true);
            }

            configApp.AddEnvironmentVariables(Prefix);
            configApp.AddCommandLine(args);
        });
    }
    /// <summary>
    /// The "Logging" section supplies level filters. dispose: true means the static Serilog logger
    /// is disposed along with the host's logger factory.
    /// </summary>
    private static IHostBuilder ConfigureLogging(this IHostBuilder hostBuilder)
    {
        return hostBuilder.ConfigureLogging((hostContext, loggingBuilder) =>
        {
            loggingBuilder.AddConfiguration(hostContext.Configuration.GetSection("Logging"));
            loggingBuilder.AddSerilog(logger: null, dispose: true);
        });
    }

    /// <summary>
    /// Adapts the host's IServiceProvider to IAppServiceContainer. Both Get overloads throw when a
    /// service is not registered, rather than returning null. DisposeAsync does nothing, so
    /// disposing this wrapper leaves the wrapped provider untouched.
    /// </summary>
    [InjectableAttribute<IAppServiceContainer>(InjectAs.Singleton)]
    internal sealed class PluginManagerAppServiceContainer : IAppServiceContainer
    {
        private readonly IServiceProvider _serviceProvider;

        public PluginManagerAppServiceContainer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        public T Get<T>() where T : class
        {
            return _serviceProvider.GetRequiredService<T>();
        }

        public object Get(Type type)
        {
            return _serviceProvider.GetRequiredService(type);
        }
    }

    /// <summary>
    /// Publishes the instance through the static Mvvm.Current as soon as the singleton is first
    /// resolved. Code reading Mvvm.Current before that point sees no value from this class.
    /// </summary>
    [InjectableAttribute<IApplication>(InjectAs.Singleton)]
    internal sealed class PluginManagerApplication : DispatcherApplication
    {
        public PluginManagerApplication(IAppServiceContainer container, IAsyncDispatcher dispatcher)
            : base(container, dispatcher)
        {
            Mvvm.Current = this;
        }
    }

    [InjectableAttribute<IAsyncApplicationServiceProvider>(InjectAs.Singleton)]
    internal sealed class ApplicationServiceProvider : IAsyncApplicationServiceProvider
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Created on first access to Dispatcher and reused afterwards. The explicit
        /// IApplicationServiceProvider.Dispatcher returns the same instance.
        /// </summary>
        private ApplicationDispatcher _dispatcher;

        public ApplicationServiceProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        IDispatcher IApplicationServiceProvider.Dispatcher => Dispatcher;

        public T GetService<T>() where T : class
        {
            return _serviceProvider.GetRequiredService<T>();
        }

        public object GetService(Type type)
        {
            return _serviceProvider.GetRequiredService(type);
        }

        public IAsyncDispatcher Dispatcher => _dispatcher ??= new ApplicationDispatcher();
    }

    [InjectableAttribute<IWpfService>(InjectAs.Singleton)]
    internal sealed class AppConfigurer : IWpfService
    {
        private readonly IServiceProvider _serviceProvider;

        public AppConfigurer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Called with the WPF Application once WPF starts. The casts assume the App type
        /// registered through UseApplication&lt;App&gt;. InitializeComponent loads App.xaml before
        /// MainWindow is resolved, so application-level resources exist when the window is built.
        /// </summary>
        public void Initialize(System.Windows.Application application)
        {
            Thread.CurrentThread.Name = "WPF Dispatcher";
            ((App)application).InitializeComponent();
            ((App)application).UseServices(_serviceProvider);

            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            // The main window's view model is obtained through the locator with the
            // application-wide context, then bound to the window.
            var mainWindowViewModel = _serviceProvider.GetRequiredService<IViewModelLocator>()
                .GetViewModel<MainWindowViewModel>(ViewContext.Application);
            mainWindow.BindViewModel(mainWindowViewModel);

            var viewFactory = _serviceProvider.GetRequiredService<IViewFactory>();
            var librarians = _serviceProvider.GetServices<IViewRegisterer>();
            // Every registered IViewRegisterer adds its views to the same shared view factory.
            foreach (var librarian in librarians)
            {
                librarian.RegisterViews(viewFactory);
            }
        }
    }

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
                // Waits until the host stops. The TaskCanceledException raised on stop is
                // swallowed so shutdown does not count as a failure, and the finally block
                // detaches every handler.
                await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
            }
            catch (OperationCanceledException) { }
            finally
            {
                NotificationHub.UserNotificationRequest -= OnUserNotificationRequested;
                NotificationHub.ToastNotificationRequest -= OnToastNotificationRequested;
                WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
                ScreenChangerHub.ScreenRequestFailed -= WhenScreenRequestFails;
            }
        }

        private void WhenScreenRequestFails(object sender, ScreenRequestFailedEventArgs e)
        {
            // Derives a readable screen name from the message type. "ViewModel" is removed before
            // "View", otherwise "Model" would be left behind. For example,
            // AboutPluginViewModelMessage becomes AboutPluginMessage and then AboutPlugin.
            string screenName = e.Request.Message.GetType().Name.Replace("ViewModel", string.Empty).Replace("View", string.Empty).Replace("Message", string.Empty);
            _logger.LogError(e.ExceptionDispatchInfo.SourceException, "The {Screen} screen could not be displayed", screenName);
            UserNotificationPost.SendError($"The {screenName} screen could not be displayed", "Navigation Failed");
        }

        private void OnShutDownRequested(object recipient, NotificationMessage message)
        {
            // Only the exact string "ConfirmShutdown" detaches the handlers early. The finally
            // block in ExecuteAsync later removes the same event handlers again, which is a no-op
            // for C# events.
            if (message.Notification != "ConfirmShutdown")
            {
                return;
            }

            NotificationHub.UserNotificationRequest -= OnUserNotificationRequested;
            NotificationHub.ToastNotificationRequest -= OnToastNotificationRequested;
            WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
            ScreenChangerHub.ScreenRequestFailed -= WhenScreenRequestFails;
        }

        private void OnToastNotificationRequested(object sender, NotificationEventArgs<ToastNotification> e)
        {
            // Toast errors are logged at Warning, and every other severity at Information. No
            // sound is played for toasts.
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

        private void OnUserNotificationRequested(object sender, NotificationEventArgs<UserNotification> e)
        {
            // Warnings log the caption at Information and the message at Warning, then play the
            // Hand sound. Errors log both at Warning and play Asterisk. Any other severity logs at
            // Information without a sound.
            switch (e.Notification.Severity)
            {
                case NotificationSeverity.Warning:
                    _logger.LogInformation("WARN NOTIFICATION: {0}", e.Notification.Caption);
                    _logger.LogWarning("WARN NOTIFICATION MSG: {0}", e.Notification.Message);
                    System.Media.SystemSounds.Hand.Play();
                    break;
                case NotificationSeverity.Error:
                    _logger.LogWarning("ERROR NOTIFICATION: {0}", e.Notification.Caption);
                    _logger.LogWarning("ERROR NOTIFICATION MSG: {0}", e.Notification.Message);
                    System.Media.SystemSounds.Asterisk.Play();
                    break;
                default:
                    _logger.LogInformation("USER NOTIFICATION: {0}", e.Notification.Caption);
                    _logger.LogInformation("USER NOTIFICATION MSG: {0}", e.Notification.Message);
                    break;
            }
        }
    }
}
