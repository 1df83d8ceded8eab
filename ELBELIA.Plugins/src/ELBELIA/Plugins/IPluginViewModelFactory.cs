using System;
using DorneBex.Core;
using DorneBex.Mvvm;

namespace ELBELIA.Plugins
{
    /// <summary>
    /// A plugin VM factory.
    /// </summary>
    [Injectable(InjectAs.ForwardSingleton)]
    public interface IPluginViewModelFactory : IViewModelFactory
    {
        /// <summary>
        /// Lets the host ask each plugin factory whether it handles the requested type.
        /// </summary>
        bool CanCreateViewModel(Type viewModelType);
    }
}
