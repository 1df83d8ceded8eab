using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Plugins.Managers;

/// <summary>
/// Manages data flow to ICollectionAware consumers so that consumers
/// know of the current plot position and available identifiers.
/// </summary>
[Injectable(InjectAs.Singleton)]
public sealed class CollectionAwareServiceManager :
	ServiceManager<ICollectionAware>
{
	#region Fields

	private readonly IIdentifierContext _identifierContext;
	private readonly INavigatorManager _navigatorManager;
	private readonly IMapProjectManager _mapProjectManager;

	private IdentifierConfiguration _currentIdentifierConfiguration;
	private DataPosition _currentPosition;
	private INavigator _navigator;

	#endregion

	#region Constructors

	/// <param name="mapProjectManager">The map project manager.</param>
	/// <param name="identifierContext">The identifier context.</param>
	/// <param name="navigatorManager">The navigator manager.</param>
	/// <param name="collectionAware">The collection aware services.</param>
	/// <param name="logger">The logger.</param>
	public CollectionAwareServiceManager(
		IMapProjectManager mapProjectManager,
		IIdentifierContext identifierContext,
		INavigatorManager navigatorManager,
		IPluginRegistryServiceFacade<ICollectionAware> collectionAware,
		ILogger<CollectionAwareServiceManager> logger)
		: base(collectionAware, logger)
	{
		_mapProjectManager = mapProjectManager ??
			throw new ArgumentNullException(nameof(mapProjectManager));
		
		_identifierContext = identifierContext ??
			throw new ArgumentNullException(nameof(identifierContext));

		_navigatorManager = navigatorManager ??
			throw new ArgumentNullException(nameof(navigatorManager));

		// The handlers are attached here and detached in Dispose. Any handler added here must also
		// be removed there, or it will keep this singleton reachable from the publishers.
		_mapProjectManager.ActiveMapChanged +=
			WhenActiveMapActiveMapChanges;

		_identifierContext.SelectedIdChanged +=
			WhenIdentifierChanges;

		_navigatorManager.NavigatorChanged +=
			WhenNavigatorChanges;

		// The handler is attached to the navigator that exists at construction time, if any, and
		// moves to each navigator NavigatorChanged brings.
		_navigator = _navigatorManager.Navigator;
		_navigator?.PlotChanged +=
			WhenPlotChanges;
	}

	#endregion

	#region Instance Methods

	/// <summary>
	/// Updates the current position and pushes it to all services.
	/// </summary>
	/// <returns>A task representing the operation.</returns>
	public async Task Sync()
	{
		// The position must be refreshed before services are pushed, or they would receive the
		// previous plot.
		await UpdatePosition();

		UpdateAllServices();
	}

	#endregion

	#region Methods

	/// <summary>
	/// Dispose(bool disposing) executes in two distinct scenarios.
	/// If disposing equals true, the method has been called directly
	/// or indirectly by a user's code. Managed and unmanaged resources
	/// can be disposed.
	/// If disposing equals false, the method has been called by the
	/// runtime from inside the finalizer and you should not reference
	/// other objects. Only unmanaged resources can be disposed.
	/// </summary>
	/// <param name="disposing">Whether managed resources are released.</param>
	protected override void Dispose(bool disposing)
	{
		if(disposing)
		{
			_mapProjectManager.ActiveMapChanged -=
				WhenActiveMapActiveMapChanges;

			_identifierContext.SelectedIdChanged -=
				WhenIdentifierChanges;

			_navigatorManager.NavigatorChanged -=
				WhenNavigatorChanges;

			_navigator?.PlotChanged -=
				WhenPlotChanges;

		}
	}

	/// <summary>
	/// Passes the current position and identifiers to the service.
	/// </summary>
	/// <param name="serviceInterface">The service to update.</param>
	protected override void UpdateService(ICollectionAware serviceInterface)
	{
		serviceInterface.DataPosition = _currentPosition;
		serviceInterface.Identifiers = _currentIdentifierConfiguration;
	}

	#endregion

	#region Other Members

	private void UpdateIdentifierConfiguration()
	{
		string id1, id2, id3, id1Display, id2Display, id3Display;
		id1 = id2 = id3 = id1Display = id2Display = id3Display = string.Empty;

		// When no map is loaded, all three identifiers stay empty strings rather than null, so
		// consumers always receive a non-null configuration.
		if(_mapProjectManager.MapAccess.IsLoaded)
		{
			if(_identifierContext.Id1 is not null)
			{
				id1 = _identifierContext.Id1.Name;
				id1Display = _identifierContext.Id1.DisplayName;
			}

			if(_identifierContext.Id2 is not null)
			{
				id2 = _identifierContext.Id2.Name;
				id2Display = _identifierContext.Id2.DisplayName;
			}

			if(_identifierContext.Id3 is not null)
			{
				id3 = _identifierContext.Id3.Name;
				id3Display = _identifierContext.Id3.DisplayName;
			}
		}

		_currentIdentifierConfiguration = new IdentifierConfiguration(
			Alta.Properties.Resource.Range_Row,
			Alta.Properties.Resource.StandardPlotId_PlotId,
			id1,
			id1Display,
			id2,
			id2Display,
			id3,
			id3Display);
	}

	/// <summary>
	/// The position is null unless both a navigator is active and a map is loaded, and also when
	/// there is no current collector.
	/// </summary>
	private async Task UpdatePosition()
	{
		if(_navigatorManager.IsNavigatorActive &&
			_mapProjectManager.MapAccess.IsLoaded)
		{
			var navigator = _navigatorManager.Navigator;
			var storage = _mapProjectManager.MapAccess;
			var currentCollector =
				navigator.CurrentCollectorPiece.CurrentCollector;

			_currentPosition = currentCollector is null
				? null
				: await DataPositionHelper.GetDataPosition(
					currentCollector.Range,
					currentCollector.Row,
					storage,
					_identifierContext,
					navigator);
		}
		else
		{
			_currentPosition = null;
		}
	}

	/// <summary>
	/// The configuration is rebuilt synchronously before the async sync runs, so the services
	/// receive the new identifiers together with the position.
	/// </summary>
	private async void WhenIdentifierChanges(
		object sender,
		AsyncEventArgs e)
	{
		UpdateIdentifierConfiguration();

		await e.HandleAsync(async () => await Sync());
	}

	private async void WhenNavigatorChanges(object sender, AsyncEventArgs e)
	{
		_navigator?.PlotChanged -= WhenPlotChanges;
		_navigator = _navigatorManager.Navigator;
		_navigator?.PlotChanged += WhenPlotChanges;

		await e.HandleAsync(async () => await Sync());
	}

	private async void WhenPlotChanges(
		object sender,
		PlotChangedEventArgs e)
	{
		await e.HandleAsync(async () => await Sync());
	}

	/// <summary>
	/// A map change alters both the identifiers and the position, so it does the full work, like an
	/// identifier change does.
	/// </summary>
	private async void WhenActiveMapActiveMapChanges(
		object sender,
		AsyncEventArgs e)
	{
		UpdateIdentifierConfiguration();

		await e.HandleAsync(async () => await Sync());
	}

	#endregion Other Members
}
