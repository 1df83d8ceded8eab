using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins.Hosting;

/// <summary>
/// Represents a plugin service registrar that works for a specific plugin.
/// </summary>
/// <param name="plugin">The plugin whose services are to be registered.</param>
/// <param name="registry">The plugin registry to register the services with.</param>
/// <param name="logger">The logger.</param>
public class PluginServiceRegistrationWrapper(IPlugin plugin, PluginRegistry registry, ILogger<PluginServiceRegistrationWrapper> logger) : IPluginServiceRegistrar
{
    private readonly IPlugin _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
    private readonly PluginRegistry _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Registers a collection-aware plugin service.
    /// </summary>
    /// <param name="collectionAware">The collection-aware plugin service to register.</param>
    public void RegisterService(ICollectionAware collectionAware)
    {
        // Each overload fixes the generic interface type, so the ServiceInterfaceType check in the
        // registry matches and GetServices of that type later finds the service.
        _registry.RegisterService(new PluginService<ICollectionAware>(_plugin, collectionAware));
        // The log entry is written only after RegisterService returns; if registration throws for
        // an unregistered or unloaded plugin, nothing is logged.
        _logger.LogDebug("{PluginName} registered a collectionAware service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a data storer service.
    /// </summary>
    /// <param name="dataStorer">The data storer service to register.</param>
    public void RegisterService(IDataStorer dataStorer)
    {
        // Registering the same service object twice creates a new PluginService wrapper each time,
        // so whether it is treated as a duplicate depends on PluginService equality.
        _registry.RegisterService(new PluginService<IDataStorer>(_plugin, dataStorer));
        _logger.LogDebug("{PluginName} registered a data storer service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a diagnostics provider service.
    /// </summary>
    /// <param name="diagnosticsProvider">The diagnostics provider service to register.</param>
    public void RegisterService(IDiagnosticsProvider diagnosticsProvider)
    {
        _registry.RegisterService(new PluginService<IDiagnosticsProvider>(_plugin, diagnosticsProvider));
        _logger.LogDebug("{PluginName} registered a diagnostics provider service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a key handler service.
    /// </summary>
    /// <param name="keyHandler">The key handler service to register.</param>
    public void RegisterService(IKeyHandler keyHandler)
    {
        _registry.RegisterService(new PluginService<IKeyHandler>(_plugin, keyHandler));
        _logger.LogDebug("{PluginName} registered a key handler service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a localizable service.
    /// </summary>
    /// <param name="localizable">The localizable service to register.</param>
    public void RegisterService(ILocalizable localizable)
    {
        _registry.RegisterService(new PluginService<ILocalizable>(_plugin, localizable));
        _logger.LogDebug("{PluginName} registered a localizable service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a map data consumer service.
    /// </summary>
    /// <param name="mapDataConsumer">The map data consumer service to register.</param>
    public void RegisterService(IMapDataConsumer mapDataConsumer)
    {
        _registry.RegisterService(new PluginService<IMapDataConsumer>(_plugin, mapDataConsumer));
        _logger.LogDebug("{PluginName} registered a map data consumer service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a settings provider service.
    /// </summary>
    /// <param name="settingsProvider">The settings provider service to register.</param>
    public void RegisterService(ISettingPanelProvider settingsProvider)
    {
        // Settings providers are registered under ISettingPanelProvider, so callers must look them
        // up by that exact interface type.
        _registry.RegisterService(new PluginService<ISettingPanelProvider>(_plugin, settingsProvider));
        _logger.LogDebug("{PluginName} registered a settings provider service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a harvest setup service.
    /// </summary>
    /// <param name="harvestSetup">The harvest setup service to register.</param>
    public void RegisterService(IHarvestSetup harvestSetup)
    {
        _registry.RegisterService(new PluginService<IHarvestSetup>(_plugin, harvestSetup));
        _logger.LogDebug("{PluginName} registered a harvest setup service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a harvest service.
    /// </summary>
    /// <param name="harvestService">The harvest service to register.</param>
    public void RegisterService(IHarvestService harvestService)
    {
        _registry.RegisterService(new PluginService<IHarvestService>(_plugin, harvestService));
        _logger.LogDebug("{PluginName} registered a harvest service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a quad view provider service.
    /// </summary>
    /// <param name="quadViewProvider">The quad view provider service to register.</param>
    public void RegisterService(IQuadViewProvider quadViewProvider)
    {
        _registry.RegisterService(new PluginService<IQuadViewProvider>(_plugin, quadViewProvider));
        _logger.LogDebug("{PluginName} registered a quad view provider service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a navigation service.
    /// </summary>
    /// <param name="navigationService">The navigation service to register.</param>
    public void RegisterService(INavigationServiceProvider navigationService)
    {
        // Navigation services are registered under INavigationServiceProvider, which is the type
        // callers must use to find them.
        _registry.RegisterService(new PluginService<INavigationServiceProvider>(_plugin, navigationService));
        _logger.LogDebug("{PluginName} registered a navigation service", _plugin.Name);
    }

    /// <summary>
    /// Registers a map button provider service.
    /// </summary>
    /// <param name="mapButtonProvider">The map button provider service to register.</param>
    public void RegisterService(IMapButtonProvider mapButtonProvider)
    {
        _registry.RegisterService(new PluginService<IMapButtonProvider>(_plugin, mapButtonProvider));
        _logger.LogDebug("{PluginName} registered a map button provider service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a spatial screen service.
    /// </summary>
    /// <param name="spatialScreenService">The spatial screen service to register.</param>
    public void RegisterService(ISpatialScreenServiceProvider spatialScreenService)
    {
        _registry.RegisterService(new PluginService<ISpatialScreenServiceProvider>(_plugin, spatialScreenService));
        _logger.LogDebug("{PluginName} registered a spatial screen service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a main menu button service.
    /// </summary>
    /// <param name="mainMenuButtonService">The main menu button service to register.</param>
    public void RegisterService(IMainMenuButtonProvider mainMenuButtonService)
    {
        _registry.RegisterService(new PluginService<IMainMenuButtonProvider>(_plugin, mainMenuButtonService));
        _logger.LogDebug("{PluginName} registered a main menu button service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a map import service.
    /// </summary>
    /// <param name="mapImportService">The map import service to register.</param>
    public void RegisterService(IMapImportServiceProvider mapImportService)
    {
        _registry.RegisterService(new PluginService<IMapImportServiceProvider>(_plugin, mapImportService));
        _logger.LogDebug("{PluginName} registered a map import service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a session data provider service.
    /// </summary>
    /// <param name="sessionDataService">The session data provider service to register.</param>
    public void RegisterService(ISessionDataProvider sessionDataService)
    {
        _registry.RegisterService(new PluginService<ISessionDataProvider>(_plugin, sessionDataService));
        _logger.LogDebug("{PluginName} registered a session data provider service.", _plugin.Name);
    }

    /// <summary>
    /// Registers a license validator service.
    /// </summary>
    /// <param name="pluginLicenseValidator">The license validator service to register.</param>
    public void RegisterService(IPluginLicenseValidator pluginLicenseValidator)
    {
        // License validators are tied to the plugin that supplies them, so FindServiceForPlugin
        // with IPluginLicenseValidator finds the validator for that plugin only.
        _registry.RegisterService(new PluginService<IPluginLicenseValidator>(_plugin, pluginLicenseValidator));
        _logger.LogDebug("{PluginName} registered a license validator service.", _plugin.Name);
    }
}
