/*
 * Builds the service collection that the test host runs on: core singletons, licensing services,
 * navigation and plugin facades, and view models, most of them registered as transient. Many
 * interfaces are registered as factories that resolve an already registered concrete singleton, so
 * every interface maps to one shared instance. Types internal to the core assembly are found by
 * name through reflection, both the paths provider and six composition classes whose static
 * Compose methods add their own registrations to the same collection. Setup screens are keyed by
 * SetupScreens values.
 */
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.HarvestSetup;
using ELBELIA.Alta.ViewModels.Licensing;
using ELBELIA.Alta.ViewModels.Maps;
using ELBELIA.Alta.ViewModels.NoteTaking;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.ViewModels.Spatial;
using DorneBex.Core;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ELBELIA.Alta.Map;
using System.Reflection;

namespace ELBELIA.Alta.Tests;

/// <summary>
/// AltaCoreCompositionRoot.Compose as it stands, less its two view models holding WPF values
/// (QuadScreenViewModel, TenKeyViewModel): their types cannot load without WPF, so Compose itself
/// cannot run here. The Preferences setup screen takes the plain test view for its WPF one.
/// </summary>
internal static class CoreComposition
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        // The factory resolves the ProjectRegistry singleton, so IProjectRegistry and
        // ProjectRegistry give one instance; the factory runs at first resolve, so it can be
        // registered before the concrete type.
        serviceCollection.AddSingleton<IProjectRegistry>( s => s.GetRequiredService<ProjectRegistry>( ) );
        serviceCollection.AddSingleton<ProjectRegistry>( );
        serviceCollection.AddSingleton<ICombineObservationManager, CombineObservationManager>( );
        // Resolving IApplicationServiceProvider returns whatever IAsyncApplicationServiceProvider
        // resolves to, and GetRequiredService throws if nothing has registered that type by the
        // time of the first resolve.
        serviceCollection.AddSingleton<IApplicationServiceProvider>( s => s.GetRequiredService<IAsyncApplicationServiceProvider>( ) );
        // IAnalytics, IMirusAnalytics and Analytics all resolve to the single Analytics instance.
        serviceCollection.AddSingleton<IAnalytics>( s => s.GetRequiredService<Analytics>( ) );
        serviceCollection.AddSingleton<IMirusAnalytics>( s => s.GetRequiredService<Analytics>( ) );
        serviceCollection.AddSingleton<Analytics>( );
        serviceCollection.AddSingleton<IApplicationPlatformProvider, ApplicationPlatformProvider>( );
        serviceCollection.AddSingleton<IAccountManager, InjectableAccountManager>( );
        serviceCollection.AddSingleton<IAuthenticationService, InjectableAzureAdB2CService>( );
        serviceCollection.AddSingleton<ILicenseFlowManager, InjectableLicenseFlowManager>( );
        serviceCollection.AddSingleton<ILicenseManagerService, InjectableLicenseManagerService>( );
        serviceCollection.AddSingleton<ITrialManager, InjectableTrialManager>( );
        serviceCollection.AddSingleton<INotificationService, LicensingNotificationService>( );
        serviceCollection.AddSingleton<ILicensingSettings, LicensingSettings>( );
        serviceCollection.AddSingleton<ILicenseChecker, LicenseChecker>( );
        // The type is looked up by its full name with throwOnError set, so a renamed or moved type
        // fails here at composition rather than at first resolve.
        var pathsProvider = typeof(AltaCoreCompositionRoot).Assembly.GetType("ELBELIA.Alta.MirusPathsProvider", true)!; // internal to the core
        // The concrete type is registered as a singleton through its Type, and the interface
        // registration below casts that same instance.
        serviceCollection.AddSingleton(pathsProvider);
        serviceCollection.AddSingleton<IMirusPathsProvider>( provider => (IMirusPathsProvider)provider.GetRequiredService(pathsProvider) );
        serviceCollection.AddSingleton<INavigationSoundPlayer>( s => s.GetRequiredService<NavigationSoundPlayer>( ) );
        serviceCollection.AddSingleton<NavigationSoundPlayer>( );
        serviceCollection.AddSingleton<ITemplateContext, TemplateContext>( );
        // These factories compile only because ITemplateContext extends ITemplateLifecycle and
        // ITemplateProvider, and both resolve the one TemplateContext.
        serviceCollection.AddSingleton<ITemplateLifecycle>( s => s.GetRequiredService<ITemplateContext>( ) );
        serviceCollection.AddSingleton<ITemplateProvider>( s => s.GetRequiredService<ITemplateContext>( ) );
        // IMapButtonProvider, INavigationServiceProviderFacade and IPlotCollectorPluginFacade each
        // forward to their concrete singleton in the same way.
        serviceCollection.AddSingleton<IMapButtonProvider>( s => s.GetRequiredService<CompositeMapButtonProvider>( ) );
        serviceCollection.AddSingleton<CompositeMapButtonProvider>( );
        serviceCollection.AddSingleton<INavigationServiceProviderFacade>( s => s.GetRequiredService<NavigationServiceProviderFacade>( ) );
        serviceCollection.AddSingleton<NavigationServiceProviderFacade>( );
        serviceCollection.AddSingleton<IPlotCollectorPluginFacade>( s => s.GetRequiredService<PlotCollectorPluginFacade>( ) );
        serviceCollection.AddSingleton<PlotCollectorPluginFacade>( );
        // Transient registrations give a new view model on each resolve.
        serviceCollection.AddTransient<HeatMapLegendViewModel>( );
        serviceCollection.AddTransient<HeatMapSpatialSettingsViewModel>( );
        serviceCollection.AddTransient<CalibratorViewModel>( );
        serviceCollection.AddTransient<FirmwareInstallerViewModel>( );
        serviceCollection.AddTransient<FirmwareSetupViewModel>( );
        serviceCollection.AddTransient<FirmwareUpdatingViewModel>( );
        serviceCollection.AddTransient<HarvestEnableViewModel>( );
        serviceCollection.AddTransient<CollectionModeSelectorViewModel>( );
        serviceCollection.AddTransient<NoteTakingSetupViewModel>( );
        serviceCollection.AddTransient<TraitHarvestSetupViewModel>( );
        serviceCollection.AddTransient<HarvestViewModel>( );
        serviceCollection.AddTransient<IdentifierSelectionViewModel>( );
        serviceCollection.AddTransient<AccountDetailsViewModel>( );
        serviceCollection.AddTransient<SelectDeviceViewModel>( );
        serviceCollection.AddTransient<SelectLicenseViewModel>( );
        serviceCollection.AddTransient<CopyMapViewModel>( );
        serviceCollection.AddTransient<ExportMapViewModel>( );
        serviceCollection.AddTransient<ExportOptionsViewModel>( );
        serviceCollection.AddTransient<ImportMapViewModel>( );
        serviceCollection.AddTransient<MapCreate>( );
        serviceCollection.AddTransient<MapInfoViewModel>( );
        serviceCollection.AddTransient<MapListViewModel>( );
        serviceCollection.AddTransient<MapSelectionViewModel>( );
        serviceCollection.AddTransient<MapsViewModel>( );
        serviceCollection.AddTransient<MapTraitEditorViewModel>( );
        serviceCollection.AddTransient<NewMapCreateViewModel>( );
        serviceCollection.AddTransient<NewMapFourRowViewModel>( );
        serviceCollection.AddTransient<NewMapRangeRowViewModel>( );
        serviceCollection.AddTransient<NewMapSelectionViewModel>( );
        serviceCollection.AddTransient<NewMapStandardPlotIdViewModel>( );
        serviceCollection.AddTransient<NewMapSubmapViewModel>( );
        serviceCollection.AddTransient<NewMapViewModel>( );
        serviceCollection.AddTransient<NewSubMapParentSelectionViewModel>( );
        serviceCollection.AddTransient<MoistureCurveEditViewModel>( );
        serviceCollection.AddTransient<MoistureCurveListViewModel>( );
        serviceCollection.AddTransient<NoteTakingPlotColumnHeaderViewModel>( );
        serviceCollection.AddTransient<NoteTakingScreenViewModel>( );
        serviceCollection.AddTransient<NoteTakingSettingsViewModel>( );
        serviceCollection.AddTransient<NoteTakingTraitRowHeaderViewModel>( );
        serviceCollection.AddTransient<NoteTakingTraitValueViewModel>( );
        serviceCollection.AddTransient<PlotSelectorViewModel>( );
        serviceCollection.AddTransient<LowDiskSpaceSettingsViewModel>( );
        serviceCollection.AddTransient<SetupScreenViewModel>( );
        // Setup screens are keyed registrations, resolved by their SetupScreens key as
        // ISetupViewModel.
        serviceCollection.AddKeyedTransient<ISetupViewModel, DevicesSetupViewModel>( SetupScreens.Devices );
        // The Preferences screen is closed over TestView.
        serviceCollection.AddKeyedTransient<ISetupViewModel, PreferencesSetupViewModel<TestView>>( SetupScreens.Preferences );
        serviceCollection.AddTransient<SimpleNoteViewModel>( );
        serviceCollection.AddTransient<SpatialAttributeSelectorViewModel>( );
        // This is the one view model registered as a singleton, so every resolve shares its state.
        serviceCollection.AddSingleton<CustomTraitColorsSettingsViewModel>( );
        serviceCollection.AddTransient<SpatialScreenViewModel>( );
        serviceCollection.AddTransient<ToastHistoryPanelViewModel>( );
        serviceCollection.AddTransient<TraitEditViewModel>( );
        serviceCollection.AddTransient<TraitSelectionViewModel>( );
        serviceCollection.AddTransient<TraitSelectorViewModel>( );
        // Each name is a composition class in the core assembly.
        foreach (var composition in new[] { "ELBELIA.Alta.ApplicationSettingsManagerComposition", "ELBELIA.Alta.Licensing.MirusAccountRepositoryComposition",
                     "ELBELIA.Alta.MirusPathsComposition", "ELBELIA.Alta.Plugins.DevicePluginFacadeComposition",
                     "ELBELIA.Alta.Plugins.PluginRegistryPluginFacadeComposition", "ELBELIA.Alta.Plugins.PluginRegistryServiceFacadeComposition" })
        {
            // GetType throws if a class is missing, and the static Compose is invoked with a null
            // target and the collection as its only argument.
            typeof(AltaCoreCompositionRoot).Assembly.GetType(composition, true)!.GetMethod("Compose")!.Invoke(null, [serviceCollection]);
        }
    }
}
