/*
 * Registers the plugin installer's services in a Microsoft.Extensions.DependencyInjection
 * collection. The concrete view model factory, view factory, locator and navigator are added as
 * singletons, and each matching interface is forwarded to them through a lambda, so both
 * registrations resolve to one shared instance. Application, WPF, logging and licensing services
 * follow, and MainWindow is exposed as IWindowView in the same forwarding style.
 */
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using ELBELIA.Alta;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.PluginManager;
using static ELBELIA.PluginManager.Program;
using ELBELIA.PluginManager.Views;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PluginInstaller;

public static class PluginInstallerCompositionRoot {
    /// <summary>
    /// Only adds descriptors; nothing is constructed until a provider built from this collection
    /// resolves a service.
    /// </summary>
    public static void Compose(IServiceCollection serviceCollection) {
        serviceCollection.AddSingleton<PluginManagerViewModelFactory>();
        // Resolving the concrete type in the lambda matters: AddSingleton<IViewModelFactory,
        // PluginManagerViewModelFactory>() would create a second instance, separate from the
        // concrete registration.
        serviceCollection.AddSingleton<IViewModelFactory>(s => s.GetRequiredService<PluginManagerViewModelFactory>());

        serviceCollection.AddSingleton<PluginManagerViewFactory>();
        serviceCollection.AddSingleton<IViewFactory>(s => s.GetRequiredService<PluginManagerViewFactory>());

        serviceCollection.AddSingleton<PluginManagerViewModelLocator>();
        serviceCollection.AddSingleton<IViewModelLocator>(s => s.GetRequiredService<PluginManagerViewModelLocator>());

        serviceCollection.AddSingleton<PluginManagerViewNavigator>();
        serviceCollection.AddSingleton<IViewNavigation>(s => s.GetRequiredService<PluginManagerViewNavigator>());


        serviceCollection.AddSingleton<IAppServiceContainer, PluginManagerAppServiceContainer>();
        serviceCollection.AddSingleton<IApplication, PluginManagerApplication>();
        serviceCollection.AddSingleton<IAsyncApplicationServiceProvider, ApplicationServiceProvider>();
        serviceCollection.AddSingleton<IWpfService, AppConfigurer>();
        // A plain ILogger for the services that ask the application container for one.
        serviceCollection.AddSingleton<ILogger>(s => s.GetRequiredService<ILoggerFactory>().CreateLogger("PluginManager"));
        // The plugin host the composition creates checks plugin licences through this.
        serviceCollection.AddSingleton<IPluginLicenseManager, PluginLicenseManager>();

        // As a singleton, MainWindow and IWindowView share one window, created on first
        // resolution.
        serviceCollection.AddSingleton<MainWindow>();
        serviceCollection.AddSingleton<IWindowView>(s => s.GetRequiredService<MainWindow>());
    }
}
