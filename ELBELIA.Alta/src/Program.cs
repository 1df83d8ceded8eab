/*
 * Main sets up Serilog and takes the single-instance lock. It then runs a generic host that hosts
 * WPF, inside a finally that releases the lock and flushes the log. CreateHostBuilder layers the
 * configuration from host settings, app settings, prefixed environment variables, the command line
 * and the user's settings file, then composes the services from the composition roots in a fixed
 * order. Once WPF exists, AppConfigurer registers the views and binds the main window. The hosted
 * services load the plugins and their listeners, load the active map and pass notifications to the
 * log.
 */
using System.ComponentModel;
using System.Media;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using DorneBex.CodeGen;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using DorneBex.Licensing.Model.Interfaces;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using ELBELIA.Devices;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Plugins.Listeners;
using ELBELIA.Plugins.Managers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace ELBELIA.Alta;

/// <summary>
/// Entry point and composition of the field application.
/// </summary>
public static class Program
{
    /// <summary>
    /// This file is read from the application directory; it is optional, so a missing file causes
    /// no error.
    /// </summary>
    private const string HostSettingsFile = "hostsettings.json";

    /// <summary>
    /// Only environment variables that start with this prefix are read, and the prefix is removed
    /// from each key.
    /// </summary>
    private const string Prefix = "MIRUS_";

    public static async Task Main(string[] args)
    {
        // Serilog is set up first, so the single-instance warning below can already be logged.
        UnifiedLogging.ConfigureSerilog(MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Logs), "Mirus", true);

        // Only one copy runs per machine; a second start ends here.
        if (!AltaInstanceManager.LockSingleInstance())
        {
            Log.Logger.Warning("Another instance of the application is already running");
            // The log is flushed here because this path returns before reaching the try and
            // finally below.
            await Log.CloseAndFlushAsync();
            return;
        }

        try
        {
            await RunApplication(args);
        }
        finally
        {
            // The lock is released and the log flushed even when the host throws.
            AltaInstanceManager.UnlockSingleInstance();
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// Builds the host with the WPF application and its main window, and runs it until the
    /// application exits.
    /// </summary>
    private static async Task RunApplication(string[] args)
    {
        // With false, fire-and-forget failures are not rethrown; they go to the default handler
        // set next, which App later replaces with its own.
        SafeFireAndForgetExtensions.Initialize(false);
        SafeFireAndForgetExtensions.SetDefaultExceptionHandling(e => Log.Logger.Error(e, "An exception occurred in a fire and forget operation"));

        // UseWpfLifetime ties the host's lifetime to the WPF application, so RunAsync returns
        // after the application exits.
        var host = CreateHostBuilder(args)
            .ConfigureWpf(wpfBuilder =>
            {
                wpfBuilder.UseApplication<App>();
                wpfBuilder.UseWindow<MainWindow>();
            })
            .ConfigureServices(collection => collection.AddSingleton<IWpfService, AppConfigurer>())
            .UseWpfLifetime()
            .Build();

        try
        {
            await host.RunAsync();
        }
        catch (Exception e)
        {
            // The exception is logged and rethrown, so Main's finally still runs and the exception
            // leaves Main.
            Log.Logger.Error(e, "The application main function encountered an error");
            throw;
        }
    }

    /// <summary>
    /// The host of Main, without the WPF application and its lifetime.
    /// </summary>
    internal static IHostBuilder CreateHostBuilder(string[] args) => CreateHostBuilder(args, AltaCoreCompositionRoot.Compose);

    /// <summary>
    /// The core composition is passed in, so a host can be built where the WPF-valued view models it
    /// names cannot load.
    /// </summary>
    internal static IHostBuilder CreateHostBuilder(string[] args, Action<IServiceCollection> composeCore)
    {
        // The user's own settings file, beside the host's.
        FilePath userAppSettings = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.UserSettings).CombineWithFilePath("appsettings.json");

        // A source added later overrides earlier ones for the same key. The user's settings file
        // is added after the sources from ConfigureConfiguration, so its values win even over
        // environment variables and the command line. It is optional and is not reloaded on
        // change.
        return new HostBuilder()
            .ConfigureConfiguration(args)
            .ConfigureLogging()
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration((_, app) => app.AddJsonFile((string)userAppSettings, true, false))
            .ConfigureServices((context, collection) =>
            {
                // With the default container, the last registration of a service type wins when a
                // single instance is resolved, so a root later in this order can replace what an
                // earlier one registered.
                LorroMexCompositionRoot.Compose(collection);
                JsMvvmCompositionRoot.Compose(collection);
                JsWpfCompositionRoot.Compose(collection);
                // composeCore runs between the shared roots and the plugin roots, so a caller can
                // swap it without changing that order.
                composeCore(collection);
                HmPluginsCompositionRoot.Compose(collection);
                HmDevicesPythonCompositionRoot.Compose(collection);
                AltaCompositionRoot.Compose(collection);
                // The licensing settings are read from configuration, under their own name and as
                // the options the account repository reads.
                collection.Configure<LicensingSettings>(context.Configuration.GetSection(nameof(LicensingSettings)));
                // ILicensingSettings resolves to the same bound instance that
                // IOptions<LicensingSettings>.Value returns.
                collection.AddSingleton<ILicensingSettings>(s => s.GetRequiredService<IOptions<LicensingSettings>>().Value);
                // AppConfigurer later runs each registerer against the view factory.
                collection.AddViewRegisterer<DorneBexWpfViewRegisterer>();
                collection.AddViewRegisterer<HMAltaCoreViewRegisterer>();
                collection.AddViewRegisterer<HMAltaViewRegisterer>();
                // Plugins are loaded before the window opens, so the first screen finds them.
                collection.AddHostedService<PluginLoadService>();
                // Hosted services start in registration order, so the plugins load before the
                // active map loads and before notifications are relayed.
                collection.AddHostedService<ELBELIA.Alta.Storage.ActiveMapLoadService>();
                collection.AddHostedService<NotificationService>();
                // The built-in note taking plugin is loaded from its manifest like any other.
                NoteTakingServicePluginCreator.EnsureManifestExists();
            });
    }

    [Localizable(false)]
    private static IHostBuilder ConfigureConfiguration(this IHostBuilder hostBuilder, string[] args)
    {
        // The host configuration is built first and supplies the environment name that the app
        // configuration below uses.
        return hostBuilder.ConfigureHostConfiguration(configHost =>
        {
            configHost.SetBasePath(AppContext.BaseDirectory);
            configHost.AddJsonFile(HostSettingsFile, optional: true);
            configHost.AddEnvironmentVariables(Prefix);
            configHost.AddCommandLine(args);
        }).ConfigureAppConfiguration((hostContext, configApp) =>
        {
            configApp.AddJsonFile("appsettings.json", optional: true);
            // For example, the environment name Development adds the optional
            // appsettings.Development.json after appsettings.json, so its values override it.
            if (!string.IsNullOrEmpty(hostContext.HostingEnvironment.EnvironmentName))
            {
                configApp.AddJsonFile($"appsettings.{hostContext.HostingEnvironment.EnvironmentName}.json", optional: true);
            }

            // Environment variables and the command line are added again, so they override both
            // JSON files in the app configuration.
            configApp.AddEnvironmentVariables(Prefix);
            configApp.AddCommandLine(args);
        });
    }

    private static IHostBuilder ConfigureLogging(this IHostBuilder hostBuilder)
    {
        return hostBuilder.ConfigureLogging((hostContext, loggingBuilder) =>
        {
            loggingBuilder.AddConfiguration(hostContext.Configuration.GetSection("Logging"));
            // With a null logger, the static Serilog Log.Logger configured in Main is used;
            // dispose: true has the provider dispose it when the host is disposed.
            loggingBuilder.AddSerilog(logger: null, dispose: true);
        });
    }

    /// <summary>
    /// GetRequiredService throws when a requested service is not registered.
    /// </summary>
    internal sealed class AltaAppServiceContainer : IAppServiceContainer
    {
        private readonly IServiceProvider _serviceProvider;

        public AltaAppServiceContainer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        /// <summary>
        /// Disposing this wrapper leaves the provider it wraps untouched.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public T Get<T>() where T : class => _serviceProvider.GetRequiredService<T>();

        public object Get(Type type) => _serviceProvider.GetRequiredService(type);
    }

    internal sealed class AltaApplication : DispatcherApplication
    {
        public AltaApplication(IAppServiceContainer container, IAsyncDispatcher dispatcher)
            : base(container, dispatcher)
        {
            // The constructor publishes this instance as Mvvm.Current, so the most recently
            // created instance is the one in use.
            Mvvm.Current = this;
        }
    }

    internal sealed class ApplicationServiceProvider : IAsyncApplicationServiceProvider
    {
        private readonly IServiceProvider _serviceProvider;

        public ApplicationServiceProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The plain dispatcher is the async one, resolved from the container on each access.
        /// </summary>
        IDispatcher IApplicationServiceProvider.Dispatcher => Dispatcher;

        public T GetService<T>() where T : class => _serviceProvider.GetRequiredService<T>();

        public object GetService(Type type) => _serviceProvider.GetRequiredService(type);

        public IAsyncDispatcher Dispatcher => _serviceProvider.GetRequiredService<IAsyncDispatcher>();
    }

    /// <summary>
    /// Runs on the WPF UI thread once the application exists: registers the views and binds the
    /// main window to the shell view model.
    /// </summary>
    internal sealed class AppConfigurer : IWpfService
    {
        private readonly IServiceProvider _serviceProvider;

        public AppConfigurer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void Initialize(System.Windows.Application application)
        {
            // Naming the thread here labels the UI thread in logs and debuggers.
            Thread.CurrentThread.Name = "WPF Dispatcher";
            ((App)application).InitializeComponent();
            ((App)application).UseServices(_serviceProvider);

            // Every registerer runs before the binding below, so all view mappings exist by the
            // time the main window's view model is bound.
            var viewFactory = _serviceProvider.GetRequiredService<IViewFactory>();
            foreach (var registerer in _serviceProvider.GetServices<IViewRegisterer>())
            {
                registerer.RegisterViews(viewFactory);
            }

            // The window and its view model both come from the container, with the lifetimes
            // registered there.
            _serviceProvider.GetRequiredService<MainWindow>().BindViewModel(_serviceProvider.GetRequiredService<MainWindowViewModel>());
        }
    }

    /// <summary>
    /// Creates the plugin host and loads the plugins named by the manifests in its manifest root,
    /// then creates the listeners and managers that attach to the plugins' devices and services.
    /// </summary>
    internal sealed class PluginLoadService : IHostedService
    {
        private readonly PluginHost _pluginHost;
        private readonly IServiceProvider _serviceProvider;

        public PluginLoadService(PluginHost pluginHost, IServiceProvider serviceProvider)
        {
            _pluginHost = pluginHost;
            _serviceProvider = serviceProvider;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // The listeners and managers are resolved only after LoadPlugins and the results are
            // discarded; this only has the container create them now.
            await _pluginHost.LoadPlugins();
            _serviceProvider.GetRequiredService<DeviceErrorListener>();
            _serviceProvider.GetRequiredService<DeviceWarningListener>();
            _serviceProvider.GetRequiredService<CollectionAwareServiceManager>();
            _serviceProvider.GetRequiredService<MapDataConsumerManager>();
        }

        /// <summary>
        /// The host, the plugins, and the listeners and managers (made after the host, so released
        /// before it) are released with the container.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    [Localizable(false)]
    private sealed class NotificationService : BackgroundService
    {
        private readonly ILogger<NotificationService> _logger;

        public NotificationService(ILogger<NotificationService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The handler subscribes to the static notification hubs, the messenger and screen
        /// failures, then waits until the host stops; the finally removes every subscription.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            NotificationHub.UserNotificationRequest += OnUserNotificationRequested;
            NotificationHub.ToastNotificationRequest += OnToastNotificationRequested;
            WeakReferenceMessenger.Default.RegisterSafe<NotificationMessage>(this, OnShutDownRequested);
            ScreenChangerHub.ScreenRequestFailed += WhenScreenRequestFails;
            try
            {
                // The wait ends only when the stopping token fires, and the cancellation exception
                // is treated as a normal stop.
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

        private void WhenScreenRequestFails(object? sender, ScreenRequestFailedEventArgs e)
        {
            // Each Replace removes every occurrence of its text, not just a suffix. For example,
            // SettingsViewModelMessage becomes SettingsMessage and then Settings.
            string screenName = e.Request.Message.GetType().Name.Replace("ViewModel", string.Empty).Replace("View", string.Empty).Replace("Message", string.Empty);
            _logger.LogError(e.ExceptionDispatchInfo.SourceException, "The {Screen} screen could not be displayed", screenName);
            UserNotificationPost.SendError($"The {screenName} screen could not be displayed", "Navigation Failed");
        }

        private void OnShutDownRequested(object recipient, NotificationMessage message)
        {
            // Only ConfirmShutdown matters here. It removes the same subscriptions as the finally,
            // so no notification is handled after shutdown is confirmed.
            if (message.Notification != "ConfirmShutdown")
            {
                return;
            }

            NotificationHub.UserNotificationRequest -= OnUserNotificationRequested;
            NotificationHub.ToastNotificationRequest -= OnToastNotificationRequested;
            WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
            ScreenChangerHub.ScreenRequestFailed -= WhenScreenRequestFails;
        }

        private void OnToastNotificationRequested(object? sender, NotificationEventArgs<ToastNotification> e)
        {
            // Error toasts are logged as warnings, and toasts of every other severity as
            // information.
            if (e.Notification.Severity == NotificationSeverity.Error)
            {
                _logger.LogWarning("TOAST NOTIFICATION: {Caption}", e.Notification.Caption);
                _logger.LogWarning("TOAST NOTIFICATION MSG: {Message}", e.Notification.Message);
            }
            else
            {
                _logger.LogInformation("TOAST NOTIFICATION: {Caption}", e.Notification.Caption);
                _logger.LogInformation("TOAST NOTIFICATION MSG: {Message}", e.Notification.Message);
            }
        }

        private void OnUserNotificationRequested(object? sender, NotificationEventArgs<UserNotification> e)
        {
            // Warnings and errors log the caption and message and play a system sound; other
            // severities are only logged as information.
            switch (e.Notification.Severity)
            {
                case NotificationSeverity.Warning:
                    _logger.LogInformation("WARN NOTIFICATION: {Caption}", e.Notification.Caption);
                    _logger.LogWarning("WARN NOTIFICATION MSG: {Message}", e.Notification.Message);
                    SystemSounds.Hand.Play();
                    break;

                case NotificationSeverity.Error:
                    _logger.LogWarning("ERROR NOTIFICATION: {Caption}", e.Notification.Caption);
                    _logger.LogWarning("ERROR NOTIFICATION MSG: {Message}", e.Notification.Message);
                    SystemSounds.Asterisk.Play();
                    break;

                default:
                    _logger.LogInformation("USER NOTIFICATION: {Caption}", e.Notification.Caption);
                    _logger.LogInformation("USER NOTIFICATION MSG: {Message}", e.Notification.Message);
                    break;
            }
        }
    }
}
