/*
 * Activates a given INoteTakingNavigator asynchronously. Deactivation is synchronous and takes no
 * argument.
 */
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.NoteTaking;
using ELBELIA.Alta.Navigation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.NoteTaking;

public interface INoteTakingNavigatorActivator
{
    Task ActivateNavigator(INoteTakingNavigator navigator);

    void DeactivateNavigator();
}
