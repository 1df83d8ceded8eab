/*
 * Collects per-type views of everything plugins have contributed, and callers pick the property
 * for the capability they need. Most properties are service facades, keyed by the interfaces
 * accepted by the registrar's overloads. Observation wedges, standalone devices and plot-collector
 * attachments come from device plugin facades instead. Plot collectors and navigation services
 * each have a dedicated facade type. Not every registrar overload has a property here: localizable
 * services and license validators have none. Setting panel providers appear as
 * SettingsProviderServices, and session data providers as HarvestSessionDataProviders.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Plugins
{
    public interface IPluginsFacade
    {
        IPluginRegistryServiceFacade<IMapImportServiceProvider> MapImportServices { get; }
        IPluginRegistryServiceFacade<IMainMenuButtonProvider> MainMenuButtonServices { get; }
        INavigationServiceProviderFacade NavigationServices { get; }
        IPluginRegistryServiceFacade<ISpatialScreenServiceProvider> SpatialScreenServices { get; }
        IPluginRegistryServiceFacade<IHarvestService> HarvestServices { get; }
        IPluginRegistryServiceFacade<IMapButtonProvider> MapButtonProviderServices { get; }
        IPluginRegistryServiceFacade<IQuadViewProvider> QuadViewProviderServices { get;}
        IPluginRegistryServiceFacade<IHarvestSetup> HarvestSetupServices { get; }
        IPluginRegistryServiceFacade<IDataStorer> DataStorerServices { get; }
        IPluginRegistryServiceFacade<IKeyHandler> KeyHandlerServices { get; }
        IPluginRegistryServiceFacade<IDiagnosticsProvider> DiagnosticsProviderServices { get; }
        IPluginRegistryServiceFacade<ISettingPanelProvider> SettingsProviderServices { get; }
        IPluginRegistryServiceFacade<IMapDataConsumer> MapDataConsumerServices { get; }
        IPluginRegistryServiceFacade<ICollectionAware> CollectionAwareServices { get; }
        IDevicePluginProviderFacade<IObservationWedge> ObservationWedges { get; }
        IDevicePluginProviderFacade<IDevice> StandaloneDevices { get; }
        IPlotCollectorPluginFacade PlotCollectors { get; }
        IDevicePluginProviderFacade<IPlotCollectorAttachment> PlotCollectorAttachments { get; }
        IPluginRegistryServiceFacade<ISessionDataProvider> HarvestSessionDataProviders { get; }
    }
}
