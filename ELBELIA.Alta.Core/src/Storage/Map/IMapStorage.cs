using System.Threading.Tasks;

using DorneBex.DataSync;

using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// An interface for map storage.
/// </summary>
public interface IMapStorage : IIdentifierStorage, ITraitStorage, ICollectionStorage, IDisposable, ELBELIA.Devices.IMapSettingStore
{
	/// <summary>
	/// Gets whether this has been disposed.
	/// </summary>
	bool IsDisposed { get; }

	/// <summary>
	/// Gets the <see cref="MapProjectIdentifier"/> for the map that this is storing data for.
	/// </summary>
	MapProjectIdentifier MapProjectIdentifier { get; }

	/// <summary>
	/// An event raised before <see cref="IDisposable.Dispose"/> is called.
	/// </summary>
	event EventHandler Disposed;

	/// <summary>
	/// An event raised when a <see cref="Plot"/> has been deleted.
	/// </summary>
	event EventHandler<PlotDeletedEventArgs> PlotDeleted;

	/// <summary>
	/// An event raised when a <see cref="Plot"/> has been saved.
	/// </summary>
	event EventHandler<PlotSavedEventArgs> PlotSaved;

	/// <summary>
	/// An event raised when a <see cref="ELBELIA.Alta.Map.MapInfo"/> has been updated.
	/// </summary>
	event EventHandler<MapInfoUpdatedEventArgs> MapInfoUpdated;

	/// <summary>
	/// An event raised when a <see cref="Template"/> has been added, updated, or deleted.
	/// </summary>
	event EventHandler<TemplateChangedEventArgs> TemplateChanged;

	/// <summary>
	/// Saves the given <paramref name="plot"/>.
	/// </summary>
	/// <param name="plot">The <see cref="Plot"/> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SavePlot(Plot plot);

	/// <summary>
	/// Saves the given <paramref name="plots"/> with a progress callback.
	/// </summary>
	/// <remarks>This method does not do the save in a transaction.</remarks>
	/// <param name="plots">The collection of <see cref="Plot"/> instances to save.</param>
	/// <param name="progressHandler">The <see cref="Action"/> to call after each plot has been saved.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SavePlots(IEnumerable<Plot> plots, Action progressHandler);

	/// <summary>
	/// Gets the number of pending transactions.
	/// </summary>
	int PendingTransactions { get; }

	/// <summary>
	/// Executes the given action in a transaction.
	/// </summary>
	ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action, CancellationToken cancellationToken);

	/// <summary>
	/// Gets all <see cref="Template"/>s.
	/// </summary>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<IReadOnlyList<Template>> GetAllTemplates();

	/// <summary>
	/// Gets the named <see cref="Template"/>.
	/// </summary>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<Template> GetTemplate(string templateName);

	/// <summary>
	/// Saves the given <paramref name="template"/>.
	/// </summary>
	/// <param name="template">The <see cref="Template"/> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveTemplate(Template template);

	/// <summary>
	/// Deletes the named template.
	/// </summary>
	/// <param name="templateName">The name of the <see cref="Template"/> to delete.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task DeleteTemplate(string templateName);

	/// <summary>
	/// Gets the <see cref="MapInfo"/> for the map.
	/// </summary>
	/// <returns>A <see cref="Task"/> that will return the <see cref="MapInfo"/> for the map.</returns>
	Task<MapInfo> GetMapInfo();

	/// <summary>
	/// Updates <c>MapInfo</c> in the database.
	/// </summary>
	/// <param name="mapInfo">The updated <c>MapInfo</c>.</param>
	/// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
	Task UpdateMapInfo(MapInfo mapInfo);

	/// <summary>
	/// Gets the <see cref="SubMapInfo"/> for the given <see cref="SubMapIdentifier"/> instance.
	/// </summary>
	/// <param name="subMapName">The <see cref="SubMapIdentifier"/> of the <see cref="SubMapInfo"/> instance to retrieve.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<SubMapInfo> GetSubMapInfo(SubMapIdentifier subMapName);

	/// <summary>
	/// Gets all <see cref="SubMapInfo"/> instances.
	/// </summary>
	Task<IReadOnlyList<SubMapInfo>> GetAllSubMapInfo();

	/// <summary>
	/// Saves the given <see cref="SubMapInfo"/> instance.
	/// </summary>
	/// <param name="subMapInfo">The <see cref="SubMapInfo"/> instance to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveSubMapInfo(SubMapInfo subMapInfo);

	/// <summary>
	/// Deletes the <see cref="SubMapInfo" /> for the given name.
	/// </summary>
	/// <param name="name">The name of the sub-map to delete.</param>
	/// <returns>A <see cref="Task" /> that represents the asynchronous operation.</returns>
	Task DeleteSubMapInfo(SubMapIdentifier name);

	/// <summary>
	/// Deletes the plot with the given plot key from the map.
	/// </summary>
	/// <param name="plotKey">The identifier of the plot.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task DeletePlot(PlotKey plotKey);

	/// <summary>
	/// Gets the <see cref="Plot"/> with the given <see cref="ELBELIA.Alta.Map.PlotKey"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> of the <see cref="Plot"/> to retrieve.</param>
	/// <returns>A <see cref="Task"/> that will return the <see cref="Plot"/>, if found; otherwise, <see langword="null"/>.</returns>
	Task<Plot> GetPlot(PlotKey plotKey);

	/// <summary>
	/// Gets the <see cref="Plot"/> at the given sequence number.
	/// </summary>
	/// <param name="sequenceNumber">The sequence number of the plot.</param>
	/// <param name="navigationOrder">The <see cref="NavigationOrder"/>.</param>
	/// <returns>A <see cref="Task"/> that will return the <see cref="Plot"/> if a plot exists at the given sequence number; otherwise, <see langword="null"/>.</returns>
	Task<Plot> GetPlot(int sequenceNumber, NavigationOrder navigationOrder);

	/// <summary>
	/// Gets the <see cref="PlotKey"/> of the <see cref="Plot"/> at the given sequence number.
	/// </summary>
	/// <param name="sequenceNumber">The sequence number of the plot.</param>
	/// <param name="navigationOrder">The <see cref="NavigationOrder"/>.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<PlotKey> GetPlotKey(int sequenceNumber, NavigationOrder navigationOrder);

	/// <summary>
	/// Gets <see cref="PlotKey"/> instances for the <see cref="Plot"/>s in sequence order.
	/// </summary>
	/// <remarks>No particular order is given to the <see cref="PlotKey"/>s with no sequence number.</remarks>
	/// <param name="navigationOrder">The <see cref="NavigationOrder"/> to use when sorting the results.</param>
	/// <returns>A <see cref="Task"/> that will return a list of <see cref="PlotKey"/> instances.</returns>
	Task<IReadOnlyList<PlotKey>> GetPlotsInSequenceOrder(NavigationOrder navigationOrder);

	/// <summary>
	/// Gets the <see cref="CycleCounts"/> for the given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the plot.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/>.</param>
	/// <returns>A <see cref="Task"/> that will return the <see cref="CycleCounts"/>.</returns>
	Task<CycleCounts> GetCycleCounts(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Gets all <see cref="ExecutedNavigationData"/> instances.
	/// </summary>
	/// <returns>A <see cref="Task"/> that will return a list of <see cref="ExecutedNavigationData"/> instances.</returns>
	Task<IReadOnlyList<ExecutedNavigationData>> GetExecutedNavigations();

	/// <summary>
	/// Adds or updates an <see cref="ExecutedNavigationData"/> instance in the database. If a navigation has already been executed for the <see cref="ExecutedNavigationData.DestinationPlot"/>, then its <see cref="ExecutedNavigationData.NavigationType"/> is updated.
	/// </summary>
	/// <param name="executedNavigationData">The <see cref="ExecutedNavigationData"/> to add or update.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task AddOrUpdateExecutedNavigations(ExecutedNavigationData executedNavigationData);

	/// <summary>
	/// Deletes the setting with the given name from the map.
	/// </summary>
	/// <param name="name">The name of the setting.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task DeleteSetting(string name);
}
