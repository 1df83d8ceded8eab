using System.ComponentModel;
using System.Media;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using ELBELIA.Alta;
using ELBELIA.Services;
using ELBELIA.ServiceApp.ViewModel;
using ELBELIA.ServiceApp.Views;
using DorneBex.CodeGen;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Metrics;
using Serilog;

namespace ELBELIA.ServiceApp
{
    /// <summary>
    /// Entry point and composition for the service app. Types nested here are found by their
    /// Injectable attributes and registered by the composition roots.
    /// </summary>
    public static class Program
    {
        private const string AppSettingsFilePrefix = "appsettings";
        private const string BinariesDirectoryName = "Binaries";
        private const string HostSettingsFile = "hostsettings.json";
        private const string HSeriesDeviceFolderName = "H-SeriesGG";
        /// <summary>
        /// Environment variables must carry this prefix to reach host or app configuration; the
        /// prefix is stripped from the key.
        /// </summary>
        private const string Prefix = "MIRUS_PLUGINMANAGER_";
        private const string VcgAssemblyName = "hm.vcg";

        /// <summary>
        /// Startup order matters: the assembly resolver and Serilog are set up before the host is
        /// built, so assembly loads and logging during build are covered.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // Set the handler for resolving assemblies from the HSeries folder
            AssemblyLoadContext.Default.Resolving += WhenResolving;
            
            // Configure Serilog before the host is built, so that the log file is written to the
            // service app logs folder.
            UnifiedLogging.ConfigureSerilog(ServiceAppPaths.Current.GetSpecialPath(ServiceAppPaths.SpecialPaths.Logs), "ServiceApp", true);
            
            // Setup the SafeFireAndForget library, which is used by our DB code, to use our logging
			SafeFireAndForgetExtensions.Initialize(false);
			// Exceptions from fire-and-forget tasks would otherwise be lost; they are routed to
			// the Serilog logger instead.
			SafeFireAndForgetExtensions.SetDefaultExceptionHandling(HandleSafeFireAndForgetException);
			
			// Load the settings file in the user's settings folder.
			FilePath userAppSettings = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.UserSettings).CombineWithFilePath("appsettings.json");

			// Create HostBuilder and configure services
			var builder = new HostBuilder()
				.ConfigureConfiguration(args)
				.ConfigureLogging()
				.UseContentRoot(AppContext.BaseDirectory)
                .ConfigureAppConfiguration((context, app) =>
                {
                    // The app settings file from the user's settings folder
                    app.AddJsonFile((string)userAppSettings, true, false);
                    // The environment-specific variant of the user's app settings file
                    app.AddJsonFile((string)userAppSettings.WithName($"{userAppSettings.NameWithoutExtension}.{context.HostingEnvironment.EnvironmentName}.json"), true, false);
                })
				.ConfigureWpf(app =>
				{
					// App and MainWindow are created by the WPF hosting layer on its own UI
					// thread, not on the thread running Main.
					app.UseApplication<App>();
					app.UseWindow<MainWindow>();
				})
                .ConfigureServices((context, services) =>
                {
                    // Composition roots run in this order; if two add the same service, the later
                    // one wins when a single instance is resolved.
                    LorroMexCompositionRoot.Compose(services);
                    JsMvvmCompositionRoot.Compose(services);
                    JsWpfCompositionRoot.Compose(services);
                    AltaCoreCompositionRoot.Compose(services);
                    ServiceAppCompositionRoot.Compose(services);
                    // Every view registerer added here is run by AppConfigurer when the
                    // application initializes.
                    services.AddViewRegisterer<DorneBexWpfViewRegisterer>();
                    services.AddViewRegisterer<HMAltaCoreViewRegisterer>();
                    services.AddViewRegisterer<HMServiceAppViewRegisterer>();

                    //  Services that need to be initialized at start of app.
                    services.AddHostedService<NotificationService>();
                })
                .ConfigureOpenTelemetry((metrics) =>
                {
                    // Only runtime metrics are collected; no exporter is set up in this file.
                    metrics.AddRuntimeInstrumentation();
                })
				.UseWpfLifetime(ShutdownMode.OnLastWindowClose)
				.Build();

            // RunAsync returns after the WPF lifetime ends, which happens when the last window
            // closes.
            try
            {
				// Start the app host
                await builder.RunAsync();
            }
            catch (Exception e)
            {
                // Logging is wrapped so a failing logger cannot hide the original exception, which
                // is then rethrown.
                try
                {
                    Log.Logger.Error(e, "The application main function encountered an error");
                }
                catch { /* ignore */ }
                throw;
            } finally
            {
                /*
                 * Serilog has async and queue semantics, so we need to make sure that all
                 * log entries are flushed when the host shuts down, otherwise we can lose
                 * log messages that are still in the queue.
                 */
                await Log.CloseAndFlushAsync();
            }
        }

        /// <summary>
        ///     Resolve the assembly for the given name.
        /// </summary>
        /// <param name="context">The assembly load context</param>
        /// <param name="assemblyName">Name of the required assembly</param>
        /// <returns>
        ///     The resolved assembly.
        /// </returns>
        /// <remarks>
        ///     This method checks the binaries folder of the H-Series device for the VCG assembly when it
        ///     could not be loaded during startup.
        /// </remarks>
        private static Assembly? WhenResolving(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // Only the VCG assembly is handled; returning null lets other resolvers or the default
            // failure take over for any other name.
            if(assemblyName.Name?.Equals(VcgAssemblyName, StringComparison.OrdinalIgnoreCase) != true)
            {
                return null;
            }

            // Locate the 'hm.vcg.dll' file in the device binaries folder
            var assemblyLocation = MirusPaths.Current
                                             .GetSpecialPath(MirusPaths.SpecialPath.Devices)
                                             .Combine(HSeriesDeviceFolderName)
                                             .Combine(BinariesDirectoryName)
                                             .GetFiles("hm.vcg.dll")
                                             .FirstOrDefault();

			// When the device folder has no matching file, null reports the assembly as not found
			// instead of throwing here.
			if (string.IsNullOrEmpty(assemblyLocation))
                return null;

            // Load the assembly
            var assembly = context.LoadFromAssemblyPath(assemblyLocation);

            return assembly;
        }

		/// <summary>
		/// Configures the host and app configuration providers.
		/// </summary>
		/// <param name="hostBuilder">The <see cref="IHostBuilder" /> to configure.</param>
		[Localizable(false)]
        private static IHostBuilder ConfigureConfiguration(this IHostBuilder hostBuilder, string[] args)
        {
            // Host configuration is read first and sets the environment name, which the app
            // configuration below uses to pick its environment file.
            return hostBuilder.ConfigureHostConfiguration(configHost =>
            {
                configHost.SetBasePath(AppContext.BaseDirectory)
                        /*
                         * Configure the initial config from the host settings file, environment
                         * variables and the command line.
                         */
                        .AddJsonFile(HostSettingsFile, optional: true)
                        .AddEnvironmentVariables(prefix: Prefix)
                        .AddCommandLine(args);
            })
            .ConfigureAppConfiguration((hostContext, configApp) =>
            {
               // Later sources override earlier ones: base file, environment file, prefixed
               // environment variables, then the command line. The user settings files added in
               // Main come after these and win over them.
               configApp.AddJsonFile("appsettings.json", optional: true);
               // With an empty environment name the file would be "appsettings..json", so it is
               // skipped.
               if(!string.IsNullOrEmpty(hostContext.HostingEnvironment.EnvironmentName))
               {
                   configApp.AddJsonFile($"appsettings.{hostContext.HostingEnvironment.EnvironmentName}.json",
                       optional: true);
               }
               configApp.AddEnvironmentVariables(prefix: Prefix)
                       .AddCommandLine(args);
               });
        }

        /// <summary>
		/// Configures logging from the "Logging" configuration section and adds Serilog as logging provider.
		/// </summary>
		/// <param name="hostBuilder">The <see cref="IHostBuilder" /> to configure.</param>
		private static IHostBuilder ConfigureLogging(this IHostBuilder hostBuilder)
        {
            // Logging levels come from the "Logging" section; providers beyond Serilog are not
            // added here.
            return hostBuilder.ConfigureLogging((hostContext, loggingBuilder) =>
            {
                loggingBuilder.AddConfiguration(hostContext.Configuration.GetSection("Logging"));
                // Passing null uses the static Serilog logger set up in Main; true lets that
                // logger be disposed with the provider. Log.CloseAndFlushAsync in Main still
                // flushes it.
                loggingBuilder.AddSerilog(null, true);
            });
        }

		/// <summary>
		/// Process to handle exceptions in the SafeFireAndForget flow, which is how we wrap many database operations
		/// </summary>
		/// <param name="error">The exception thrown by the program somewhere</param>
		private static void HandleSafeFireAndForgetException(Exception error)
		{
			// Log the SafeFireAndForget exception
			try
			{
				// The handler must not throw, so a logging failure is swallowed.
				Log.Logger.Error(error, "An exception occurred in a fire and forget operation");
			}
			catch { /* ignore */ }
		}

        /// <summary>
        /// Resolves from the root provider given at construction. Get throws when the type is not
        /// registered, never returns null.
        /// </summary>
        [Injectable<IAppServiceContainer>(InjectAs.Singleton)]
        internal sealed class PluginManagerAppServiceContainer : IAppServiceContainer, IAsyncDisposable
        {
            private readonly IServiceProvider _serviceProvider;

            public PluginManagerAppServiceContainer(IServiceProvider serviceProvider)
            {
                _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            }

            /// <summary>
            /// Does not dispose the provider, since the host owns it.
            /// </summary>
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;

            /// <summary>
            /// Gets an instance of type T from the DI container.
            /// </summary>
            public T Get<T>() where T : class => _serviceProvider.GetRequiredService<T>();

            /// <summary>
            /// Gets an instance of the specified type from the DI container.
            /// </summary>
            public object Get(Type type) => _serviceProvider.GetRequiredService(type);
        }

        /// <summary>
        /// The constructor sets the global Mvvm.Current, so view models that read it need this
        /// singleton resolved first.
        /// </summary>
        [Injectable<IApplication>(InjectAs.Singleton)]
        internal sealed class PluginManagerApplication : DispatcherApplication
        {
            public PluginManagerApplication(IAppServiceContainer container, IAsyncDispatcher dispatcher) : base(container, dispatcher)
            {
                // Set the global application context for the view-models
                Mvvm.Current = this;
            }
        }

        /// <summary>
        /// Service to allow access to services with locator pattern
        /// </summary>
        [Injectable<IAsyncApplicationServiceProvider>(InjectAs.Singleton)]
        internal sealed class ApplicationServiceProvider : IAsyncApplicationServiceProvider
        {
            private readonly IServiceProvider _serviceProvider;
            /// <summary>
            /// Created lazily on first access. The ??= is not atomic, so two threads reading at the
            /// same time could each create a dispatcher.
            /// </summary>
            private ApplicationDispatcher? _dispatcher;

            /// <summary>
            /// Constructor to capture the service provider with DI injection
            /// </summary>
            /// <param name="serviceProvider">DI provided, per scope, service provider instances</param>
            public ApplicationServiceProvider(IServiceProvider serviceProvider)
            {
                _serviceProvider = serviceProvider;
            }

            /// <summary>
            /// Gets the <see cref="IDispatcher" /> for sending messages from a non-UI thread to the application UI thread.
            /// </summary>
            IDispatcher IApplicationServiceProvider.Dispatcher => Dispatcher;

            /// <summary>
            /// GetRequiredService throws for unregistered types instead of returning null.
            /// </summary>
            public T GetService<T>() where T : class => 
                _serviceProvider.GetRequiredService<T>();

            public object GetService(Type type) => 
                _serviceProvider.GetRequiredService(type);

            public IAsyncDispatcher Dispatcher => 
                _dispatcher ??= new ApplicationDispatcher();
        }

        /// <summary>
        ///     A WPF service that can configure the <see cref="Application"/>.
        /// </summary>
        [Injectable<IWpfService>(InjectAs.Singleton)]
        internal sealed class AppConfigurer : IWpfService
        {
            private readonly IServiceProvider _serviceProvider;

            public AppConfigurer(IServiceProvider serviceProvider)
            {
                _serviceProvider = serviceProvider;
            }

            /// <summary>
            ///     Initialize the application for the given WPF application.
            /// </summary>
            /// <param name="application">The <see cref="Application"/> that needs initialization.</param>
            public void Initialize(Application application)
            {
                // Runs on the WPF UI thread; naming it makes log entries easier to tell apart.
                Thread.CurrentThread.Name = $"WPF Dispatcher";
                ((App)application).InitializeComponent();
                ((App)application).UseServices(_serviceProvider);

				// The window must be resolved and bound to its view model before the registerers
				// run below.
				var window = _serviceProvider.GetRequiredService<ELBELIA.ServiceApp.Views.MainWindow>();
				// The main view model is looked up in the application context, not in a per-view
				// context.
				var viewModel = _serviceProvider.GetRequiredService<IViewModelLocator>()
                                                .GetViewModel<MainViewModel>(ViewContext.Application);
                window.BindViewModel(viewModel);

                // Register all views via the registerer
                var factory = _serviceProvider.GetRequiredService<IViewFactory>();
                // Registerers run in the order they were added in Main, so a later one can
                // overwrite an earlier mapping for the same view model.
                var registerers = _serviceProvider.GetServices<IViewRegisterer>();
                foreach(IViewRegisterer? registerer in registerers)
                {
                    registerer.RegisterViews(factory);
                }
            }
        }

		[Localizable(false)]
		private sealed class NotificationService : BackgroundService
		{
			/// <summary>
			/// Bridges static notification events to logging and sounds for the whole time the host
			/// is running.
			/// </summary>
			private readonly ILogger<Program.NotificationService> _logger;

			public NotificationService(ILogger<Program.NotificationService> logger)
            {
                _logger = logger;
            }

			protected override async Task ExecuteAsync(CancellationToken stoppingToken)
			{
				// Static events keep this service alive until the handlers are detached again in
				// finally or on shutdown.
				NotificationHub.UserNotificationRequest += OnUserNotificationRequested;
				NotificationHub.ToastNotificationRequest += OnToastNotificationRequested;

				// Subscribe to the shutdown notification.  
				WeakReferenceMessenger.Default.RegisterSafe<NotificationMessage>(this, OnShutDownRequested);
				ScreenChangerHub.ScreenRequestFailed += WhenScreenRequestFails;

				try
				{
					// Waits until the host stops; the cancellation that ends the wait is caught
					// below.
					await stoppingToken.AwaitCancelled();
				}
				catch (OperationCanceledException)
				{
					// ignored - this will happen when the host is stopping
				}
				finally
				{
					// Detaching the handlers a second time after OnShutDownRequested has no
					// effect, so both paths can run.
					NotificationHub.UserNotificationRequest -= OnUserNotificationRequested;
					NotificationHub.ToastNotificationRequest -= OnToastNotificationRequested;
					WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
					ScreenChangerHub.ScreenRequestFailed -= WhenScreenRequestFails;
				}
			}

			/// <summary>
			/// Handle a failure to navigate to a screen
			/// </summary>
			/// <param name="sender">The sender of the request</param>
			/// <param name="e">The event details including the request</param>
			private void WhenScreenRequestFails(object? sender, ScreenRequestFailedEventArgs e)
			{
				// Trim the view model name from name of the Screen
				var screenName = e.Request.Message.GetType().Name.Replace("ViewModel", string.Empty)
					.Replace("View", string.Empty)
					.Replace("Message", string.Empty);

				// Logs the original exception; the user only sees the trimmed screen name, without
				// type suffixes.
				_logger.LogError(e.ExceptionDispatchInfo.SourceException, "The {Screen} screen could not be displayed", screenName);

				UserNotificationPost.SendError($"The {screenName} screen could not be displayed", "Navigation Failed");
			}

			/// <summary>
			/// Handle the event when the user confirms they want to shut down the application
			/// </summary>
			/// <param name="recipient">The sender of message</param>
			/// <param name="message">A shutdown message</param>
			private void OnShutDownRequested(object recipient, NotificationMessage message)
			{
				// Only the "ConfirmShutdown" notification detaches the handlers; any other
				// NotificationMessage is ignored.
				if (message.Notification != "ConfirmShutdown")
					return;

				NotificationHub.UserNotificationRequest -= OnUserNotificationRequested;
				NotificationHub.ToastNotificationRequest -= OnToastNotificationRequested;
				WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
				ScreenChangerHub.ScreenRequestFailed -= WhenScreenRequestFails;
			}

            private void OnToastNotificationRequested(object? sender, NotificationEventArgs<ToastNotification> e)
            {
                // Toasts are logged one level lower than their severity: Error becomes a warning,
                // and Warning becomes information.
                switch (e.Notification.Severity)
                {
                    case NotificationSeverity.Error:
                        // only log this 'toast' as a warning since it is not regarding any critical app error.
                        _logger.LogWarning($"TOAST NOTIFICATION: {e.Notification.Caption}");
                        _logger.LogWarning($"TOAST NOTIFICATION MSG: {e.Notification.Message}");
                        break;

                    case NotificationSeverity.Warning:
                        _logger.LogInformation($"TOAST NOTIFICATION: {e.Notification.Caption}");
                        _logger.LogInformation($"TOAST NOTIFICATION MSG: {e.Notification.Message}");
                        break;

                    default:
                        _logger.LogInformation($"TOAST NOTIFICATION: {e.Notification.Caption}");
                        _logger.LogInformation($"TOAST NOTIFICATION MSG: {e.Notification.Message}");
                        break;
                }
            }

            private void OnUserNotificationRequested(object? sender, NotificationEventArgs<UserNotification> e)
            {
                switch(e.Notification.Severity)
                {
                    // For warnings the caption is logged as information and the message as a
                    // warning. Each severity plays a different system sound.
                    case NotificationSeverity.Warning:
                        _logger.LogInformation($"WARN NOTIFICATION: {e.Notification.Caption}");
                        _logger.LogWarning($"WARN NOTIFICATION MSG: {e.Notification.Message}");
                        SystemSounds.Hand.Play();
                        break;

                    case NotificationSeverity.Error:
                        _logger.LogWarning($"ERROR NOTIFICATION: {e.Notification.Caption}");
                        _logger.LogWarning($"ERROR NOTIFICATION MSG: {e.Notification.Message}");
                        SystemSounds.Asterisk.Play();
                        break;

                    default:
                        _logger.LogInformation($"USER NOTIFICATION: {e.Notification.Caption}");
                        _logger.LogInformation($"USER NOTIFICATION MSG: {e.Notification.Message}");
                        break;
                }
            }
        }
	}
}
