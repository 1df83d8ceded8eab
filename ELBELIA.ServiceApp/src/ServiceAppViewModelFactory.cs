/*
 * Creates view-models by resolving them from the dependency-injection container. The public
 * factory, registered as a singleton and forwarded as IViewModelFactory, hands each call to a
 * private inner factory that asks the service provider for the requested type, so every view-model
 * type must be registered in the container.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.ServiceApp
{
    [Injectable(InjectAs.Singleton)]
    [Injectable<IViewModelFactory>(InjectAs.ForwardSingleton)]
    public class ServiceAppViewModelFactory : IViewModelFactory
    {
        /// <summary>
        /// Every call is forwarded to this inner factory, built once in the constructor from the
        /// injected provider.
        /// </summary>
        private readonly IViewModelFactory _hostViewModelFactory;

        public ServiceAppViewModelFactory(IServiceProvider serviceProvider)
        {
            _hostViewModelFactory = new PrimaryViewModelFactory(serviceProvider);
        }

        /// <Inheritdoc />
        public T CreateViewModel<T>() where T : IViewModel
        {
            return _hostViewModelFactory.CreateViewModel<T>();
        }

        /// <Inheritdoc />
        public IViewModel CreateViewModel(Type viewModelType)
        {
            return _hostViewModelFactory.CreateViewModel(viewModelType);
        }

        private sealed class PrimaryViewModelFactory : IViewModelFactory
        {
            private readonly IServiceProvider _serviceProvider;
            
            public PrimaryViewModelFactory(IServiceProvider serviceProvider)
            {
                _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            }

            /// <Inheritdoc />
            public T CreateViewModel<T>() where T : IViewModel
            {
                return _serviceProvider.GetRequiredService<T>();
            }
        
            /// <Inheritdoc />
            public IViewModel CreateViewModel(Type viewModelType)
            {
                // GetRequiredService throws when the type is not registered, and the cast throws
                // if the resolved object is not an IViewModel.
                return (IViewModel)_serviceProvider.GetRequiredService(viewModelType);
            }
        }
    }
}
