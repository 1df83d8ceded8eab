/*
 * Adds a possibly null current navigator and an active flag to the change event.
 */
namespace ELBELIA.Alta.Navigation;

public interface INavigatorManager : INavigatorChangeWatcher
{
    bool IsNavigatorActive { get; }

    INavigator? Navigator { get; }

}
