/*
 * Receives the services a plugin offers, with one RegisterService overload per service interface.
 * The compile-time type of the argument picks which category a service is filed under. An object
 * that implements several of these interfaces is filed only under the overload chosen at the call
 * site. Passing such an object by its class type matches more than one overload equally well and
 * does not compile. To file it under several categories, make one call per interface, each with a
 * cast to that interface.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Plugins
{
    public interface IPluginServiceRegistrar
    {
        void RegisterService(ICollectionAware collectionAware);

        void RegisterService(IDataStorer dataStorer);

        void RegisterService(IDiagnosticsProvider diagnosticsProvider);

        void RegisterService(IKeyHandler keyHandler);

        void RegisterService(ILocalizable localizable);

        void RegisterService(IMapDataConsumer mapDataConsumer);

        void RegisterService(ISettingPanelProvider settingPanelProvider);

        void RegisterService(IHarvestSetup harvestSetup);

        void RegisterService(IHarvestService harvestService);

        void RegisterService(IQuadViewProvider quadViewProvider);

        void RegisterService(IMapButtonProvider mapButtonProvider);

        void RegisterService(ISpatialScreenServiceProvider spatialScreenService);

        void RegisterService(INavigationServiceProvider navigationService);

        void RegisterService(IMainMenuButtonProvider mainMenuButtonService);

        void RegisterService(IMapImportServiceProvider mapImportService);

        void RegisterService(ISessionDataProvider sessionDataService);

        void RegisterService(IPluginLicenseValidator pluginLicenseValidator);
    }
}
