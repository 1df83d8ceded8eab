/*
 * Activates a navigator together with the navigation service and data it came from, exposes the
 * active ones, and deactivates synchronously.
 */
using ELBELIA.Alta.Navigation;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

public interface INavigatorActivator : INavigatorManager
{
    Navigation.NavigationData ActiveNavigationData { get; }

    INavigationServiceProvider? ActiveNavigationService { get; }

    Task ActivateNavigator(INavigationServiceProvider navigationService, Navigation.NavigationData currentNavigationData, INavigator navigator);

    void DeactivateNavigator();
}
