using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ELBELIA.PluginManager
{
    /// <summary>
    /// A view model factory that uses the Microsoft.Extensions.DependencyInjection.IServiceProvider
    /// to resolve view models.
    /// </summary>
    [Injectable( InjectAs.Singleton )]
    [Injectable<IViewModelFactory>( InjectAs.ForwardSingleton )]
    public class PluginManagerViewModelFactory : IViewModelFactory
    {
        private readonly IViewModelFactory _hostViewModelFactory;

        #region Constructors

        /// <summary>
        /// Constructs a view model factory using the specified IServiceProvider.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public PluginManagerViewModelFactory( IServiceProvider serviceProvider )
        {
            // The service provider is null-checked by the inner factory's constructor.
            _hostViewModelFactory = new PrimaryViewModelFactory( serviceProvider );
        }

        #endregion

        #region Create Methods

        /// <summary>
        /// Creates a view model of the specified type.
        /// </summary>
        /// <typeparam name="T">The type of view model to create. This must
        /// implement the IViewModel interface.</typeparam>
        /// <returns>The created view model.</returns>
        /// <exception cref="System.InvalidOperationException">The requested
        /// view model type could not be located by the dependency injection
        /// wire up code.</exception>
        public T CreateViewModel<T>() where T : IViewModel
        {
            // Throws InvalidOperationException when T is not registered, because
            // GetRequiredService is used.
            return _hostViewModelFactory.CreateViewModel<T>();
        }

        /// <summary>
        /// Creates a view model of the specified type.
        /// </summary>
        /// <param name="viewModelType">The type of view to create.</param>
        /// <returns>The created view model.</returns>
        public IViewModel CreateViewModel( Type viewModelType )
        {
            // Throws when the type is not registered, or when the resolved service does not
            // implement IViewModel.
            return _hostViewModelFactory.CreateViewModel( viewModelType );
        }

        #endregion

        #region PrimaryViewModelFactory Class

        /// <summary>
        /// A view model factory that uses a Microsoft.Extensions.DependencyInjection.IServiceProvider
        /// to resolve view models.
        /// </summary>
        private sealed class PrimaryViewModelFactory : IViewModelFactory
        {
            private readonly IServiceProvider _serviceProvider;

            /// <summary>
            /// Creates a new Microsoft.Extensions.DependencyInjection.IServiceProvider based view model factory.
            /// </summary>
            /// <param name="serviceProvider">The Microsoft.Extensions.DependencyInjection.IServiceProvider
            /// to use to create view model types. This can not be null.</param>
            public PrimaryViewModelFactory( IServiceProvider serviceProvider )
            {
                _serviceProvider = serviceProvider ?? throw new ArgumentNullException( nameof( serviceProvider ) );
            }

            /// <summary>
            /// Creates a view model of the specified type.
            /// </summary>
            /// <typeparam name="T">The type of view model.
            /// This must implement the IViewModel interface.</typeparam>
            /// <returns>The view model for the view.</returns>
            public T CreateViewModel<T>() where T : IViewModel
            {
                // A required-service lookup, so an unregistered type fails at once instead of
                // returning null.
                return _serviceProvider.GetRequiredService<T>();
            }

            /// <summary>
            /// Creates a view model of the specified type.
            /// </summary>
            /// <param name="viewModelType">The type of view model to create. This must
            /// implement the IViewModel interface.</param>
            /// <returns>The view model for the view.</returns>
            public IViewModel CreateViewModel( Type viewModelType )
            {
                // The explicit cast throws InvalidCastException if the registered service does not
                // implement IViewModel.
                return ( IViewModel )_serviceProvider.GetRequiredService( viewModelType );
            }
        }

        #endregion
    }
}
