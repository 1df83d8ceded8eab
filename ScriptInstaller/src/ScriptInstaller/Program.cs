/*
 * Starts the script installer as a generic host with WPF. Serilog is set up first; the host then
 * gets a Serilog logger provider, the App and MainWindow, the services of two composition roots
 * and the WPF lifetime, and runs until that lifetime ends. AppConfigurer, resolved as an
 * IWpfService, runs once the services exist: it loads the App, hands it the service provider so
 * App.Logger stops discarding entries, and gives the main window its view model.
 */
using System.Windows;

using Dapplo.Microsoft.Extensions.Hosting.Wpf;

using DorneBex.Core;

using ELBELIA.Alta;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using ScriptInstaller.ViewModels;
using ScriptInstaller.Views;

using Serilog;

namespace ScriptInstaller;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // Serilog is configured before the host is built, so the host's logger provider below
        // writes to the same file.
        UnifiedLogging.ConfigureSerilog(MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Logs), "ScriptInstaller");

        // With no logger given, AddSerilog uses the static Serilog logger configured above, and
        // dispose: true disposes it together with the logger provider.
        var host = new HostBuilder()
            .ConfigureLogging(loggingBuilder => loggingBuilder.AddSerilog(logger: null, dispose: true))
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureWpf(wpfBuilder =>
            {
                wpfBuilder.UseApplication<App>();
                wpfBuilder.UseWindow<MainWindow>();
            })
            .ConfigureServices(collection =>
            {
                AltaCoreCompositionRoot.Compose(collection);
                ScriptInstallerCompositionRoot.Compose(collection);
            })
            .UseWpfLifetime()
            .Build();

        try
        {
            await host.RunAsync();
        }
        finally
        {
            // Flushes buffered log entries even when the host throws.
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// Runs on the WPF UI thread before the main window is shown, and gives the window the main
    /// view model.
    /// </summary>
    [Injectable<IWpfService>(InjectAs.Singleton)]
    internal sealed class AppConfigurer : IWpfService
    {
        private readonly IServiceProvider _serviceProvider;

        public AppConfigurer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void Initialize(Application application)
        {
            ((App)application).InitializeComponent();
            ((App)application).UseServices(_serviceProvider);

            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            // MainViewModel is registered as transient, so this resolves a fresh instance for the
            // window.
            mainWindow.DataContext = _serviceProvider.GetRequiredService<MainViewModel>();
        }
    }
}
