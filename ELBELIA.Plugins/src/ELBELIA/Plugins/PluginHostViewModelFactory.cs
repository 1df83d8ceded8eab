/*
 * Resolves view models for the plugin host. Factories that plugins register are asked in the order
 * they were added, and the service provider handles any type none of them claims.
 */
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Plugins
{
    /// <summary>
    /// Creates a view model through the first plugin factory that knows its type, else from the
    /// application's service provider.
    /// </summary>
    public class PluginHostViewModelFactory : IPluginHostViewModelFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly List<IPluginViewModelFactory> _pluginFactories = new();

        public PluginHostViewModelFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public void AddPluginFactory(IPluginViewModelFactory factory)
        {
            lock (_pluginFactories)
            {
                _pluginFactories.Add(factory);
            }
        }

        public T CreateViewModel<T>() where T : IViewModel => (T)CreateViewModel(typeof(T));

        public IViewModel CreateViewModel(Type viewModelType)
        {
            IViewModelFactory? pluginFactory;
            // The list is locked both while it is searched and while it is added to, so a factory
            // added meanwhile cannot disturb the search. The chosen factory is called outside the
            // lock.
            lock (_pluginFactories)
            {
                pluginFactory = _pluginFactories.FirstOrDefault(f => f.CanCreateViewModel(viewModelType));
            }

            // A factory that returns null also falls through to the service provider, whose
            // GetRequiredService throws when the type is not registered.
            return pluginFactory?.CreateViewModel(viewModelType)
                   ?? (IViewModel)_serviceProvider.GetRequiredService(viewModelType);
        }
    }
}
