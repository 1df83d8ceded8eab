/*
 * Adds the service app's settings, CAN port manager, application host services, view
 * infrastructure, view models and main window to one dependency injection container in a single
 * static Compose call, which must run before the service provider is built.
 */
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using ELBELIA.Alta;
using ELBELIA.ServiceApp;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Services;

public static class ServiceAppCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        _ = serviceCollection.AddSingleton<AppSettings>();
        // The interface is resolved through the concrete registration, so both types return one
        // shared instance; mapping IAppSettings straight to AppSettings would create a second,
        // separate singleton.
        _ = serviceCollection.AddSingleton<IAppSettings>(s => s.GetRequiredService<AppSettings>());
        _ = serviceCollection.AddSingleton<CanPortManager>();
        _ = serviceCollection.AddSingleton<ICanPortManager>(s => s.GetRequiredService<CanPortManager>());
        // These are built by the container itself, so they can be reached only through their
        // interfaces, not by their concrete types.
        _ = serviceCollection.AddSingleton<IAppServiceContainer, ELBELIA.ServiceApp.Program.PluginManagerAppServiceContainer>();

        _ = serviceCollection.AddSingleton<IApplication, ELBELIA.ServiceApp.Program.PluginManagerApplication>();
        _ = serviceCollection.AddSingleton<IAsyncApplicationServiceProvider, ELBELIA.ServiceApp.Program.ApplicationServiceProvider>();
        _ = serviceCollection.AddSingleton<IWpfService, ELBELIA.ServiceApp.Program.AppConfigurer>();
        
        _ = serviceCollection.AddSingleton<ServiceAppViewModelFactory>();
        _ = serviceCollection.AddSingleton<IViewModelFactory>(s => s.GetRequiredService<ServiceAppViewModelFactory>());
        _ = serviceCollection.AddSingleton<ServiceAppViewFactory>();
        _ = serviceCollection.AddSingleton<IViewFactory>(s => s.GetRequiredService<ServiceAppViewFactory>());
        _ = serviceCollection.AddSingleton<ServiceAppViewModelLocator>();
        _ = serviceCollection.AddSingleton<IViewModelLocator>(s => s.GetRequiredService<ServiceAppViewModelLocator>());
        _ = serviceCollection.AddSingleton<ServiceAppViewNavigator>();
        _ = serviceCollection.AddSingleton<IViewNavigation>(s => s.GetRequiredService<ServiceAppViewNavigator>());
        
        // Transient, so each resolution builds a fresh view model and no state carries over
        // between resolutions.
        _ = serviceCollection.AddTransient<ELBELIA.ServiceApp.ViewModel.DevicesViewModel>();
        _ = serviceCollection.AddTransient<ELBELIA.ServiceApp.ViewModel.MainViewModel>();
        _ = serviceCollection.AddTransient<ELBELIA.ServiceApp.ViewModel.ModuleViewModel>();

        _ = serviceCollection.AddSingleton<ELBELIA.ServiceApp.Views.MainWindow>();
        // The same window object serves both MainWindow and IWindowView requests.
        _ = serviceCollection.AddSingleton<IWindowView>(s => s.GetRequiredService<ELBELIA.ServiceApp.Views.MainWindow>());
    }
}
