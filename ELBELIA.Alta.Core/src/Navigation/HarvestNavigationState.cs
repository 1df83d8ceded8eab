/*
 * Pairs a navigation service provider with one executed navigation record, immutably.
 */
using ELBELIA.Alta.Plugins;

namespace ELBELIA.Alta.Navigation
{
    public sealed record HarvestNavigationState( INavigationServiceProvider Service, ExecutedNavigationData NavigationData );
}
