/*
 * The navigation service, data and navigator of the harvest are kept together. ActivateNavigator
 * sets all three at once, and DeactivateNavigator clears them together; a HarvestExitingMessage
 * from the weak-reference messenger also calls DeactivateNavigator. Both raise NavigatorChanged,
 * but activation awaits the handlers while deactivation fires them without waiting.
 */
using CommunityToolkit.Mvvm.Messaging;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Holds the navigator of the running harvest: the harvest enable screen activates it, and it is
/// released when the harvest exits. Watchers hear of both.
/// </summary>
public sealed class NavigatorActivator : INavigatorActivator
{
    public NavigatorActivator()
    {
        WeakReferenceMessenger.Default.RegisterSafe<HarvestExitingMessage>(this, (_, _) => DeactivateNavigator());
    }

    public NavigationData ActiveNavigationData { get; private set; } = null!;

    public INavigationServiceProvider? ActiveNavigationService { get; private set; }

    public bool IsNavigatorActive => Navigator is not null;

    public INavigator? Navigator { get; private set; }

    public event EventHandler<AsyncEventArgs>? NavigatorChanged;

    public async Task ActivateNavigator(INavigationServiceProvider navigationService, NavigationData currentNavigationData, INavigator navigator)
    {
        ActiveNavigationService = navigationService;
        ActiveNavigationData = currentNavigationData;
        Navigator = navigator;
        await NavigatorChanged.InvokeAsync(this);
    }

    public void DeactivateNavigator()
    {
        // Deactivating when nothing is active does nothing and raises no event, so a repeated exit
        // message has no effect.
        if (Navigator is null)
            return;

        Navigator = null;
        ActiveNavigationService = null;
        ActiveNavigationData = null!;
        NavigatorChanged.InvokeAsync(this).AsTask().SafeFireAndForget();
    }
}
