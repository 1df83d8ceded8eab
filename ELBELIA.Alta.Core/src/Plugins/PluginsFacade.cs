using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents an aggregate provider that encapsulates lower-level providers for all device-specific
    /// plugin facades.
    /// </summary>
    public sealed class PluginsFacade : IAsyncDisposable, IPluginsFacade
    {
        /// <summary>
        /// Initializes an instance of the PluginsFacade class with the given values.
        /// </summary>
        /// <param name="pluginRegistry">The plugin registry.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public PluginsFacade(IPluginRegistry pluginRegistry, ILoggerFactory loggerFactory)
        {
            // Attachments are built first because the plot collector facade takes them as an
            // argument.
            PlotCollectorAttachments =
                new DevicePluginFacade<IPlotCollectorAttachment>(pluginRegistry, loggerFactory.CreateLogger<DevicePluginFacade<IPlotCollectorAttachment>>()!);
            // Attachments found while plot collectors load are tied to their plot collector
            // through this facade.
            PlotCollectors =
                new PlotCollectorPluginFacade(PlotCollectorAttachments, pluginRegistry, loggerFactory.CreateLogger<PlotCollectorPluginFacade>()!);
            StandaloneDevices = new DevicePluginFacade<IDevice>(pluginRegistry, loggerFactory.CreateLogger<DevicePluginFacade<IDevice>>()!);
            ObservationWedges = new DevicePluginFacade<IObservationWedge>(pluginRegistry, loggerFactory.CreateLogger<DevicePluginFacade<IObservationWedge>>()!);
            
            CollectionAwareServices = new PluginRegistryServiceFacade<ICollectionAware>(pluginRegistry);
            MapDataConsumerServices = new PluginRegistryServiceFacade<IMapDataConsumer>(pluginRegistry);
            SettingsProviderServices = new PluginRegistryServiceFacade<Setup.ISettingPanelProvider>(pluginRegistry);
            DiagnosticsProviderServices = new PluginRegistryServiceFacade<IDiagnosticsProvider>(pluginRegistry);
            KeyHandlerServices = new PluginRegistryServiceFacade<IKeyHandler>(pluginRegistry);
            DataStorerServices = new PluginRegistryServiceFacade<IDataStorer>(pluginRegistry);
            HarvestSetupServices = new PluginRegistryServiceFacade<IHarvestSetup>(pluginRegistry);
            
            QuadViewProviderServices = new PluginRegistryServiceFacade<IQuadViewProvider>(pluginRegistry);
            MapButtonProviderServices = new PluginRegistryServiceFacade<IMapButtonProvider>(pluginRegistry);
            HarvestServices = new PluginRegistryServiceFacade<IHarvestService>(pluginRegistry);
            SpatialScreenServices = new PluginRegistryServiceFacade<ISpatialScreenServiceProvider>(pluginRegistry);
            // Navigation depends on PlotCollectors, so it must be built after it.
            NavigationServices = new NavigationServiceProviderFacade(PlotCollectors, pluginRegistry);
           
            MainMenuButtonServices = new PluginRegistryServiceFacade<IMainMenuButtonProvider>(pluginRegistry);

            MapImportServices = new PluginRegistryServiceFacade<IMapImportServiceProvider>(pluginRegistry);
            HarvestSessionDataProviders = new PluginRegistryServiceFacade<ISessionDataProvider>(pluginRegistry);            
        }
        
        public IPluginRegistryServiceFacade<IMapImportServiceProvider> MapImportServices { get; }
        public IPluginRegistryServiceFacade<ISessionDataProvider> HarvestSessionDataProviders { get; }
        public IPluginRegistryServiceFacade<IMainMenuButtonProvider> MainMenuButtonServices { get; }
        public INavigationServiceProviderFacade NavigationServices { get; }
        public IPluginRegistryServiceFacade<ISpatialScreenServiceProvider> SpatialScreenServices { get; }
        public IPluginRegistryServiceFacade<IHarvestService> HarvestServices { get; }
        public IPluginRegistryServiceFacade<IMapButtonProvider> MapButtonProviderServices { get; }
        public IPluginRegistryServiceFacade<IQuadViewProvider> QuadViewProviderServices { get; }
        public IPluginRegistryServiceFacade<IHarvestSetup> HarvestSetupServices { get; }
        /// <summary>
        /// Gets an object that provides access to other plugin types.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="IDataStorer"/>.</remarks>
        public IPluginRegistryServiceFacade<IDataStorer> DataStorerServices { get; }

        /// <summary>
        /// Gets an object that provides access to other plugin types.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="IKeyHandler"/>.</remarks>
        public IPluginRegistryServiceFacade<IKeyHandler> KeyHandlerServices { get; }

        /// <summary>
        /// Gets an object that provides access to other plugin types.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="IDiagnosticsProvider"/>.</remarks>
        public IPluginRegistryServiceFacade<IDiagnosticsProvider> DiagnosticsProviderServices { get; }

        /// <summary>
        /// Gets an object that provides access to other plugin types.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="Setup.ISettingPanelProvider"/>.</remarks>
        public IPluginRegistryServiceFacade<Setup.ISettingPanelProvider> SettingsProviderServices { get; }

        /// <summary>
        /// Gets an object that provides access to other plugin types.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="IMapDataConsumer"/>.</remarks>
        public IPluginRegistryServiceFacade<IMapDataConsumer> MapDataConsumerServices { get; }


        /// <summary>
        /// Gets an object that provides access to other plugin types.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="ICollectionAware"/>.</remarks>
        public IPluginRegistryServiceFacade<ICollectionAware> CollectionAwareServices { get; }
        /// <summary>
        /// Gets an object that provides access to the active observation wedge plugins.
        /// </summary>
        /// <value>Any number of observation wedge plugins.</value>
        public IDevicePluginProviderFacade<IObservationWedge> ObservationWedges { get; }

        /// <summary>
        /// Gets an object that provides access to standalone device plugins.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <seealso cref="PlotCollectorAttachments"/>
        /// <seealso cref="PlotCollectors"/>
        public IDevicePluginProviderFacade<IDevice> StandaloneDevices { get; }

        /// <summary>
        /// Gets an object that provides access to plot collectors.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="IPlotCollector"/>. This facade returns any <see cref="IPlotCollector"/> instance loaded
        /// after <see cref="PlotCollectorAttachments"/> is constructed. If an <see cref="IPlotCollectorAttachment"/>
        /// instance is found during loading, it is immediately associated with the correct instance of
        /// <see cref="IPlotCollector"/>.</remarks>
        public IPlotCollectorPluginFacade PlotCollectors { get; }

        /// <summary>
        /// Gets an object that provides access to other plugin types.
        /// </summary>
        /// <value>A plugin provider instance.</value>
        /// <remarks>This facade is used to provide access to loaded plugins which implement
        /// <see cref="IPlotCollectorAttachment"/>.</remarks>
        public IDevicePluginProviderFacade<IPlotCollectorAttachment> PlotCollectorAttachments { get; }
        
        /// <summary>
        /// Each facade is disposed in turn and each call is awaited before the next starts. Plot
        /// collector attachments go before plot collectors.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await PlotCollectorAttachments.TryDisposeAsync();
            await StandaloneDevices.TryDisposeAsync();
            await ObservationWedges.TryDisposeAsync();
            await PlotCollectors.TryDisposeAsync();
            await CollectionAwareServices.TryDisposeAsync();
            // The map import facade is disposed here, before the map data consumers.
            await MapImportServices.TryDisposeAsync();
            await MapDataConsumerServices.TryDisposeAsync();
            await SettingsProviderServices.TryDisposeAsync();
            await DiagnosticsProviderServices.TryDisposeAsync();
            await SpatialScreenServices.TryDisposeAsync();
            await KeyHandlerServices.TryDisposeAsync();
            await DataStorerServices.TryDisposeAsync();
            await HarvestSetupServices.TryDisposeAsync();
            
            await HarvestServices.TryDisposeAsync();
            await QuadViewProviderServices.TryDisposeAsync();
            await MapButtonProviderServices.TryDisposeAsync();
            await NavigationServices.TryDisposeAsync();
            await MainMenuButtonServices.TryDisposeAsync();
            await HarvestSessionDataProviders.TryDisposeAsync();

        }
    }
}
