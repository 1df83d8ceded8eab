using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Mvvm;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Alta.NoteTaking;

/// <summary>
/// Holds the note taking navigator of the running note taking session, released when it exits.
/// </summary>
public sealed class NoteTakingNavigatorActivator : INoteTakingNavigatorActivator
{
    public NoteTakingNavigatorActivator()
    {
        WeakReferenceMessenger.Default.RegisterSafe<HarvestExitingMessage>(this, (_, _) => DeactivateNavigator());
    }

    public INoteTakingNavigator? Navigator { get; private set; }

    public Task ActivateNavigator(INoteTakingNavigator navigator)
    {
        Navigator = navigator;
        return Task.CompletedTask;
    }

    public void DeactivateNavigator() => Navigator = null;
}
