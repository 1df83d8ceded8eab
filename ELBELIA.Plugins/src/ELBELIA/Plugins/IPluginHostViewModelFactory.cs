/*
 * Extends a view-model factory so that plugin view-model factories can be registered with it.
 */
using DorneBex.Core;
using DorneBex.Mvvm;

namespace ELBELIA.Plugins
{
    public interface IPluginHostViewModelFactory : IViewModelFactory
    {
        void AddPluginFactory(IPluginViewModelFactory factory);
    }
}
