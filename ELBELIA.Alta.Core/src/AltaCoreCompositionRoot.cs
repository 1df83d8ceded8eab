/*
 * Fills a Microsoft dependency-injection service collection with the application's services,
 * licensing and account types, plugin facades and view models, then hands the same collection to
 * six further composition steps. Many services are registered twice, once as a concrete singleton
 * and once as an interface whose factory resolves that concrete type, so every interface shares
 * one instance. Factory registrations may appear before the type they resolve because the lambdas
 * run only when the service is first requested. View models are mostly transient, and two setup
 * screens are keyed by a SetupScreens value. Because a later registration of the same service type
 * wins a single resolution, the six closing calls can replace anything registered above them.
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
using ELBELIA.Alta.Views.Setup;
using DorneBex.Core;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta;

public static class AltaCoreCompositionRoot
{
	/// <summary>
	/// Only adds descriptors and builds nothing, so it must run before the service provider is
	/// built from this collection.
	/// </summary>
	public static void Compose( IServiceCollection serviceCollection )
	{
		// Services
		serviceCollection.AddSingleton<IProjectRegistry>( s => s.GetRequiredService<ProjectRegistry>( ) );
		// ProjectRegistry is registered after the IProjectRegistry factory above; this works
		// because the factory resolves it lazily, so both names yield one shared instance.
		serviceCollection.AddSingleton<ProjectRegistry>( );
		serviceCollection.AddSingleton<ICombineObservationManager, CombineObservationManager>( );
		// Resolving IApplicationServiceProvider needs an IAsyncApplicationServiceProvider
		// registration in the same collection, since GetRequiredService throws
		// InvalidOperationException when it finds none.
		serviceCollection.AddSingleton<IApplicationServiceProvider>( s => s.GetRequiredService<IAsyncApplicationServiceProvider>( ) );

		// Account
		serviceCollection.AddSingleton<IAnalytics>( s => s.GetRequiredService<Analytics>( ) );
		// IAnalytics and IMirusAnalytics both forward to the single Analytics singleton below, so
		// state recorded through one interface is visible through the other. Two
		// AddSingleton<IAnalytics, Analytics> style mappings would instead create two separate
		// objects.
		serviceCollection.AddSingleton<IMirusAnalytics>( s => s.GetRequiredService<Analytics>( ) );
		serviceCollection.AddSingleton<Analytics>( );
		serviceCollection.AddSingleton<IApplicationPlatformProvider, ApplicationPlatformProvider>( );
		// These direct interface-to-type mappings each give their own singleton. The concrete
		// class can only be reached through its interface.
		serviceCollection.AddSingleton<IAccountManager, InjectableAccountManager>( );
		serviceCollection.AddSingleton<IAuthenticationService, InjectableAzureAdB2CService>( );
		serviceCollection.AddSingleton<ILicenseFlowManager, InjectableLicenseFlowManager>( );
		serviceCollection.AddSingleton<ILicenseManagerService, InjectableLicenseManagerService>( );
		serviceCollection.AddSingleton<ITrialManager, InjectableTrialManager>( );
		serviceCollection.AddSingleton<INotificationService, LicensingNotificationService>( );
		serviceCollection.AddSingleton<ILicensingSettings, LicensingSettings>( );
		serviceCollection.AddSingleton<ILicenseChecker, LicenseChecker>( );
		serviceCollection.AddSingleton<MirusPathsProvider>( );
		// Same forwarding pattern: injecting MirusPathsProvider or IMirusPathsProvider gives the
		// same object.
		serviceCollection.AddSingleton<IMirusPathsProvider>( provider => provider.GetRequiredService<MirusPathsProvider>( ) );

		serviceCollection.AddSingleton<INavigationSoundPlayer>( s => s.GetRequiredService<NavigationSoundPlayer>( ) );
		serviceCollection.AddSingleton<NavigationSoundPlayer>( );

		// Templates: the lifecycle and the provider are the one template context.
		serviceCollection.AddSingleton<ITemplateContext, TemplateContext>( );
		// The factory returns ITemplateContext as ITemplateLifecycle, and the next line returns it
		// as ITemplateProvider; both compile only because ITemplateContext converts implicitly to
		// each interface, so all three names share one TemplateContext.
		serviceCollection.AddSingleton<ITemplateLifecycle>( s => s.GetRequiredService<ITemplateContext>( ) );
		serviceCollection.AddSingleton<ITemplateProvider>( s => s.GetRequiredService<ITemplateContext>( ) );

		// Plugins
		serviceCollection.AddSingleton<IMapButtonProvider>( s => s.GetRequiredService<CompositeMapButtonProvider>( ) );
		// The composite is resolved by concrete type and through IMapButtonProvider as one
		// instance; the two facades below follow the same pattern.
		serviceCollection.AddSingleton<CompositeMapButtonProvider>( );
		serviceCollection.AddSingleton<INavigationServiceProviderFacade>( s => s.GetRequiredService<NavigationServiceProviderFacade>( ) );
		serviceCollection.AddSingleton<NavigationServiceProviderFacade>( );
		serviceCollection.AddSingleton<IPlotCollectorPluginFacade>( s => s.GetRequiredService<PlotCollectorPluginFacade>( ) );
		serviceCollection.AddSingleton<PlotCollectorPluginFacade>( );

		// View Models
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
		serviceCollection.AddTransient<QuadScreenViewModel>( );
		serviceCollection.AddTransient<LowDiskSpaceSettingsViewModel>( );
		serviceCollection.AddTransient<SetupScreenViewModel>( );
		// The setup screen's top-level screens, under the SetupScreens value each shows.
		serviceCollection.AddKeyedTransient<ISetupViewModel, DevicesSetupViewModel>( SetupScreens.Devices );
		serviceCollection.AddKeyedTransient<ISetupViewModel, PreferencesSetupViewModel<LowDiskSpaceSettingsView>>( SetupScreens.Preferences );
		serviceCollection.AddTransient<SimpleNoteViewModel>( );
		serviceCollection.AddTransient<SpatialAttributeSelectorViewModel>( );
		// Registered as a singleton, unlike its neighbours, so every consumer shares one instance
		// and its settings state lasts for the provider's lifetime.
		serviceCollection.AddSingleton<CustomTraitColorsSettingsViewModel>( );
		serviceCollection.AddTransient<SpatialScreenViewModel>( );
		// Also a singleton, so every screen that injects it shares the same keypad instance and
		// its state.
		serviceCollection.AddSingleton<TenKeyViewModel>( );
		serviceCollection.AddTransient<ToastHistoryPanelViewModel>( );
		serviceCollection.AddTransient<TraitEditViewModel>( );
		serviceCollection.AddTransient<TraitSelectionViewModel>( );
		serviceCollection.AddTransient<TraitSelectorViewModel>( );

		// These run after everything above, so any of them that registers an already listed
		// service type overrides it for single resolution, while enumerating that service returns
		// both.
		ApplicationSettingsManagerComposition.Compose( serviceCollection );
		MirusAccountRepositoryComposition.Compose( serviceCollection );
		MirusPathsComposition.Compose( serviceCollection );
		DevicePluginFacadeComposition.Compose( serviceCollection );
		PluginRegistryPluginFacadeComposition.Compose( serviceCollection );
		PluginRegistryServiceFacadeComposition.Compose( serviceCollection );
	}
}
