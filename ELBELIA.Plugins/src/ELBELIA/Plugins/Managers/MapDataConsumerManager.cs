using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;

namespace ELBELIA.Plugins.Managers;

/// <summary>
/// Manages <see cref="IMapDataConsumer"/> services by exposing the current
/// <see cref="IMapDataExtractor"/> to the services.
/// </summary>
[Injectable(InjectAs.Singleton)]
public sealed class MapDataConsumerManager : ServiceManager<IMapDataConsumer>
{
	#region Fields

	private readonly IMapProjectManager _mapProjectManager;
	private Lazy<IMapDataExtractor> _currentExtractor;
	private Lazy<MapProjectContext> _currentMapContext;

	#endregion

	#region Constructors

	/// <param name="mapDataConsumers">The map data consumers.</param>
	/// <param name="mapProjectManager">The map project manager.</param>
	/// <param name="logger">The logger.</param>
	public MapDataConsumerManager(
		IPluginRegistryServiceFacade<IMapDataConsumer> mapDataConsumers,
		IMapProjectManager mapProjectManager,
		ILogger<MapDataConsumerManager> logger)
		: base(mapDataConsumers, logger)
	{
		_mapProjectManager = mapProjectManager ??
			throw new ArgumentNullException(nameof(mapProjectManager));

		_mapProjectManager.ActiveMapChanged +=
			WhenActiveMapActiveMapChanges;

		// Services are pushed once at construction so that consumers registered before any map
		// change still receive the current state.
		UpdateAllServices();
	}

	#endregion

	#region Methods

	/// <summary>
	/// Refreshes the map context and updates all services.
	/// </summary>
	protected override void UpdateAllServices()
	{
		UpdateMapContext();
		base.UpdateAllServices();
	}

	/// <summary>
	/// Passes the current extractor and map context to the consumer.
	/// </summary>
	/// <param name="consumer">The consumer to update.</param>
	protected override void UpdateService(IMapDataConsumer consumer)
	{
		// Reading a Lazy value can throw. The error is logged so that one failure does not stop
		// the update of the other consumers.
		try
		{
			consumer.Extractor = _currentExtractor?.Value;
			consumer.MapContext = _currentMapContext?.Value;
		}
		catch(Exception ex)
		{
			Logger.LogError(ex);
		}
	}

	#endregion

	#region Other Members

	private void UpdateMapContext()
	{
		// When storage is missing, the cached values are cleared, and consumers then receive null
		// for both properties.
		if(_mapProjectManager?.MapAccess?.Storage is null)
		{
			_currentMapContext = null;
			_currentExtractor = null;
			return;
		}

		// A Lazy is replaced only after its value has been created. An unread Lazy is kept because
		// it will still read the current map access when it is first used.
		if(_currentMapContext is null || _currentMapContext.IsValueCreated)
		{
			_currentMapContext = new(() =>
				_mapProjectManager.MapAccess.MapContext);
		}

		if(_currentExtractor is null || _currentExtractor.IsValueCreated)
		{
			_currentExtractor = new(() =>
				_mapProjectManager.MapAccess.DataExtractor);
		}
	}

	private void WhenActiveMapActiveMapChanges(object sender, EventArgs e)
	{
		UpdateAllServices();
	}

	#endregion Other Members
}
