using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;

namespace ELBELIA.PluginManager
{
    /// <summary>
    /// The default implementation of the IViewFactory interface.
    /// </summary>
    [Injectable( InjectAs.Singleton )]
    [Injectable<IViewFactory>( InjectAs.ForwardSingleton )]
    public class PluginManagerViewFactory : IViewFactory
    {
        private readonly IAsyncDispatcher _dispatcher;
        private readonly ViewFactory _factory;

        #region Constructors

        /// <summary>
        /// Creates a new view factory.
        /// </summary>
        public PluginManagerViewFactory( IAsyncDispatcher dispatcher, ILogger<ViewFactory> logger )
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException( nameof( dispatcher ) );

            _factory = new( logger );
        }

        #endregion

        #region GetViewForViewModel<TViewModel> Methods

        /// <summary>
        /// Returns the view for the given view model type.
        /// </summary>
        /// <typeparam name="TViewModel">The type of view model.</typeparam>
        /// <returns>The view instance.</returns>
        /// <exception cref="System.InvalidOperationException">The view model type
        /// was not registered via the CreateView(view model type, view type) 
        /// method or one of it's overloads.</exception>
        public IView GetViewForViewModel<TViewModel>() where TViewModel : IDisposable
        {
            // Marshals creation onto the dispatcher thread, so this method can be called from any
            // thread.
            return _dispatcher.Invoke( () =>
            {
                return _factory.GetViewForViewModel<TViewModel>();
            } );
        }

        /// <summary>
        /// Returns the view for the given view model type.
        /// </summary>
        /// <param name="viewModelType">The type of view model.</param>
        /// <returns>The view instance.</returns>
        /// <exception cref="System.InvalidOperationException">The view model type
        /// was not registered via the CreateView(view model type, view type) 
        /// method or one of it's overloads.</exception>
        public IView GetViewForViewModel( Type viewModelType )
        {
            return _dispatcher.Invoke( () =>
            {
                return _factory.GetViewForViewModel( viewModelType );
            } );
        }

        #endregion

        #region Register<TViewModel, TView> Methods

        /// <summary>
        /// Registers a view model and view type with the view factory.
        /// </summary>
        /// <typeparam name="TViewModel">The view model type.</typeparam>
        /// <typeparam name="TView">The view type.</typeparam>
        public void Register<TViewModel, TView>() where TViewModel : IDisposable where TView : IView
        {
            // Registration only records a type mapping and creates no view, so no dispatcher call
            // is needed.
            _factory.Register<TViewModel, TView>();
        }

        /// <summary>
        /// Registers a view model and view type with the view factory.
        /// </summary>
        /// <typeparam name="TViewModel">The view model type.</typeparam>
        /// <typeparam name="TView">The view type.</typeparam>
        /// <param name="creator">The function to use to create the view.</param>
        public void Register<TViewModel, TView>( Func<TView> creator ) where TViewModel : IDisposable where TView : IView
        {
            _factory.Register<TViewModel, TView>( creator );
        }

        #endregion

        #region CreateView<TView> Methods

        /// <summary>
        /// Creates an initialized non-registered view.
        /// </summary>
        /// <typeparam name="TView">The type of view to create.</typeparam>
        /// <returns>An initialized view.</returns>
        public IView CreateView<TView>() where TView : IView, new()
        {
            // The view is built on the dispatcher thread for the same reason as
            // GetViewForViewModel.
            return _dispatcher.Invoke( () =>
            {
                return _factory.CreateView<TView>();
            } );
        }

        #endregion
    }
}
