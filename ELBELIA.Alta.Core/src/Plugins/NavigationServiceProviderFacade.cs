/*
 * Exposes registered navigation service providers through the plugin registry base class. It picks
 * the navigation order from whether a plot collector interface is currently active.
 */
using ELBELIA.Alta.Navigation;
using DorneBex.Core;

namespace ELBELIA.Alta.Plugins;

[Injectable<INavigationServiceProviderFacade>(InjectAs.ForwardSingleton)]
[Injectable(InjectAs.Singleton)]
public sealed class NavigationServiceProviderFacade(IPlotCollectorPluginFacade plotCollectorFacade,
	IPluginRegistry pluginRegistry) : PluginRegistryServiceFacade<INavigationServiceProvider>(pluginRegistry), INavigationServiceProviderFacade
{
	private readonly IPlotCollectorPluginFacade _plotCollectorFacade = plotCollectorFacade
		?? throw new ArgumentNullException(nameof(plotCollectorFacade));

	/// <summary>
	/// Harvest order applies while a plot collector interface is active; otherwise note-taking
	/// order is used.
	/// </summary>
	public NavigationOrder NavigationOrder =>
		_plotCollectorFacade.ActivePlotCollectorInterface is not null
			? NavigationOrder.Harvest
			: NavigationOrder.NoteTaking;
}
