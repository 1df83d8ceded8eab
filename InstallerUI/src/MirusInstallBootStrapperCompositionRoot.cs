/*
 * Registers the installer's services and view models in an IServiceCollection before the host is
 * built. Framework pieces such as the application, the service provider and the WPF configurer are
 * singletons mapped from interface to implementation. The navigator and the four bootstrapper MVVM
 * types are each added as a concrete singleton. Their interface is then registered with a factory
 * that resolves that concrete type, so a request for either the interface or the class returns the
 * one shared object.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using ELBELIA.Alta;
using InstallerUI.Messaging;
using InstallerUI.ViewModels;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static InstallerUI.MirusInstaller;
using DispatcherApplication = InstallerUI.MirusInstaller.DispatcherApplication;
using System.Windows;

namespace InstallerUI;

public static class MirusInstallBootStrapperCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        serviceCollection.AddSingleton<InstallationNavigator>();
        // A plain AddSingleton<IInstallationNavigator, InstallationNavigator> would instead build
        // a second, separate navigator with its own state.
        serviceCollection.AddSingleton<IInstallationNavigator>(s => s.GetRequiredService<InstallationNavigator>());
        serviceCollection.AddSingleton<IAppServiceContainer, AppServiceContainer>();
        serviceCollection.AddSingleton<IApplication, DispatcherApplication>();
        serviceCollection.AddSingleton<IAsyncApplicationServiceProvider, ApplicationServiceProvider>();
        serviceCollection.AddSingleton<IWpfService, AppConfigurer>();
        serviceCollection.AddSingleton<BootstrapperViewModelFactory>();
        serviceCollection.AddSingleton<IViewModelFactory>(s => s.GetRequiredService<BootstrapperViewModelFactory>());
        serviceCollection.AddSingleton<BootstrapperViewFactory>();
        serviceCollection.AddSingleton<IViewFactory>(s => s.GetRequiredService<BootstrapperViewFactory>());
        serviceCollection.AddSingleton<BootstrapperViewHost>();
        serviceCollection.AddSingleton<IViewHost>(s => s.GetRequiredService<BootstrapperViewHost>());
        serviceCollection.AddSingleton<BootstrapperViewModelLocator>();
        serviceCollection.AddSingleton<IViewModelLocator>(s => s.GetRequiredService<BootstrapperViewModelLocator>());
        // BootstrapperViewNavigator stays out of the build (see InstallerUI.csproj).
        // Screen view models are transient, so each navigation to a screen gets a fresh instance,
        // and nothing here reuses an old one or its state.
        serviceCollection.AddTransient<ApplyActionViewModel>();
        serviceCollection.AddTransient<EulaViewModel>();
        serviceCollection.AddTransient<ExitViewModel>();
        serviceCollection.AddTransient<InstallConfirmationViewModel>();
        serviceCollection.AddTransient<InstallFolderViewModel>();
        serviceCollection.AddTransient<InstallPrepareViewModel>();
        serviceCollection.AddTransient<InstallProgressViewModel>();
        serviceCollection.AddTransient<LaunchViewModel>();
        // MainWindowViewModel is transient as well, so each resolution creates a new window view
        // model.
        serviceCollection.AddTransient<MainWindowViewModel>();
    }
}
