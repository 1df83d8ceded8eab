using DorneBex.Core;
using DorneBex.DataSync;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.DataSync;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Views;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta;

/// <summary>
/// Registers the field application's own services: the application, the view and view model
/// factories, the shell view model as the navigation every screen uses, and the storage.
/// </summary>
public static class AltaCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        serviceCollection.AddSingleton<IAppServiceContainer, Program.AltaAppServiceContainer>();
        serviceCollection.AddSingleton<IApplication, Program.AltaApplication>();
        serviceCollection.AddSingleton<IAsyncApplicationServiceProvider, Program.ApplicationServiceProvider>();

        serviceCollection.AddSingleton<AltaViewModelFactory>();
        serviceCollection.AddSingleton<IViewModelFactory>(s => s.GetRequiredService<AltaViewModelFactory>());
        serviceCollection.AddSingleton<AltaViewFactory>();
        serviceCollection.AddSingleton<IViewFactory>(s => s.GetRequiredService<AltaViewFactory>());
        serviceCollection.AddSingleton<ViewModelLocator>();
        serviceCollection.AddSingleton<IViewModelLocator>(s => s.GetRequiredService<ViewModelLocator>());

        serviceCollection.AddSingleton<ISettings, Settings>();
        serviceCollection.AddSingleton<IMachineIdProvider, MachineIdProvider>();
        serviceCollection.AddSingleton<IPluginLicenseManager, PluginLicenseManager>();
        serviceCollection.AddSingleton<IBackupLog, BackupLog>();

        // Storage: the DataSync system storage and map files (see the README); the active map is
        // held in the one map access every screen and plugin resolves.
        serviceCollection.AddSingleton<DorneBex.Licensing.Services.Interfaces.IAuthorizationTokenProvider>(s => new AuthorizationTokenProvider(s.GetRequiredService<IAccountManager>(),
            s.GetRequiredService<IAuthenticationService>(), s.GetRequiredService<ILicenseManagerService>(), s.GetRequiredService<ILoggerFactory>(),
            s.GetRequiredService<ILicensingSettings>().PrimaryProduct));
        serviceCollection.AddSingleton<DorneBex.DataSync.IAuthorizationTokenProvider, DataSyncAuthorizationTokenProvider>();
        serviceCollection.AddSingleton<ICloudProjectManager, CloudProjectManager>();
        serviceCollection.AddSingleton<ISystemStorage, DataSyncSystemStorage>();
        serviceCollection.AddSingleton<SynchronizableMapStorageFactory>();
        serviceCollection.AddSingleton<MapStorageAccessWrapper>();
        serviceCollection.AddSingleton<IMapStorageAccess>(s => s.GetRequiredService<MapStorageAccessWrapper>());
        serviceCollection.AddSingleton<IMapProjectManager, MapProjectManager>();
        serviceCollection.AddSingleton<IPlotDataPersistenceNotifier, PlotDataPersistenceNotifier>();

        // The running harvest's navigators.
        serviceCollection.AddSingleton<INavigatorActivator, NavigatorActivator>();
        serviceCollection.AddSingleton<INavigatorManager>(s => s.GetRequiredService<INavigatorActivator>());
        serviceCollection.AddTransient(s => s.GetRequiredService<INavigatorActivator>().Navigator!);
        serviceCollection.AddSingleton<INoteTakingNavigatorActivator, NoteTakingNavigatorActivator>();
        serviceCollection.AddTransient(s => ((NoteTakingNavigatorActivator)s.GetRequiredService<INoteTakingNavigatorActivator>()).Navigator!);

        serviceCollection.AddSingleton<IIdentifierContext, IdentifierContext>();
        // Made by a factory: its colours are WPF values, so the type loads only where WPF runs.
        serviceCollection.AddSingleton<ITraitVisualRegistry>(s => new TraitVisualRegistry(s.GetRequiredService<ITemplateProvider>()));
        serviceCollection.AddTransient<ISpatialScreenServices, SpatialScreenServices>();
        serviceCollection.AddTransient<ICycleButtonStateMachine, CycleButtonStateMachine>();
        // The floating ten key is a window, so it is made on the UI thread.
        serviceCollection.AddSingleton<IFloatingTenKey>(s => s.GetRequiredService<IAsyncDispatcher>().Invoke(() => new FloatingTenKey(s.GetRequiredService<TenKeyViewModel>())));

        // The firmware of the device collecting plots.
        serviceCollection.AddTransient(s => (IFirmwareInstallable)s.GetRequiredService<IPluginAccessor>().Plugins.PlotCollectors.ActivePlotCollectorInterface!);

        serviceCollection.AddTransient<MainMenuViewModel>();
        // The trial screen the licensing flow can show; the core's composition does not name it.
        serviceCollection.AddTransient<ELBELIA.Alta.ViewModels.Licensing.TrialActivationViewModel>();

        // One shell for the one main window; screens navigate through it.
        serviceCollection.AddSingleton<MainWindowViewModel>();
        serviceCollection.AddSingleton<IViewNavigation>(s => s.GetRequiredService<MainWindowViewModel>());
    }
}
