using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.PluginManager.ViewModels;
using ELBELIA.PluginManager.Views;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ELBELIA.PluginManager
{
    /// <summary>
    /// Used to navigate between the views for view models in the system.
    /// </summary>
    [Injectable( InjectAs.Singleton )]
    [Injectable<IViewNavigation>( InjectAs.ForwardSingleton )]
    public sealed class PluginManagerViewNavigator : IViewNavigation
    {
        /// <summary>
        /// Forwards every IViewNavigation member to the main window's view model. That lookup is
        /// deferred until first use, because the window may not exist yet when this singleton is
        /// constructed.
        /// </summary>
        private readonly Lazy<IViewNavigation> _lazyNavigation;

        private IViewNavigation ViewNavigation => _lazyNavigation.Value;

        public PluginManagerViewNavigator( IServiceProvider serviceProvider )
        {
            // The factory runs at most once. If it returns null, the cached value stays null and
            // every later call through ViewNavigation throws NullReferenceException.
            _lazyNavigation = new Lazy<IViewNavigation>( () =>
            {
                // MainWindow may only be read on the UI thread, so a call from another thread is
                // marshalled through the dispatcher.
                if( System.Windows.Application.Current?.Dispatcher.CheckAccess() == false )
                {
                    return System.Windows.Application.Current.Dispatcher.Invoke( () =>
                    {
                        return System.Windows.Application.Current.MainWindow as MainWindow;
                    } )?.ViewModel;
                }
                else
                {
                    var view = System.Windows.Application.Current?.MainWindow as MainWindow;

                    return view?.ViewModel;
                }
            } );
        }

        #region IViewNavigation Members

        /// <summary>
        /// Gets the current screen change message for the screen currently being shown
        /// to the user.
        /// </summary>
        public ScreenChangeMessage CurrentScreen => ViewNavigation.CurrentScreen;

        /// <summary>
        /// Returns true if we are currently navigating to the home screen.
        /// </summary>
        public bool IsNavigatingHome => ViewNavigation.IsNavigatingHome;

        /// <summary>
        /// Gets the navigate back command.
        /// </summary>
        public ICommand NavigateBackCommand => ViewNavigation.NavigateBackCommand;

        /// <summary>
        /// Gets a list of the screen change messages, in the order in which 
        /// they appear in the stack.
        /// </summary>
        public IReadOnlyList<ScreenChangeMessage> Stack => ViewNavigation.Stack;

        /// <summary>
        /// Returns true if navigating back is possible.
        /// </summary>
        public bool CanNavigateBack()
        {
            return ViewNavigation.CanNavigateBack();
        }

        /// <summary>
        /// Hides the view associated with the view model in the request. If the
        /// view was never shown, this method does nothing.
        /// </summary>
        /// <param name="request">The screen request.</param>
        public Task HideView( ScreenRequest request )
        {
            return ViewNavigation.HideView( request );
        }

        /// <summary>
        /// Navigates to the home screen by clearing the navigation stack
        /// and showing the MainWindow as the current screen.
        /// </summary>
        public Task<bool> NavigateHome()
        {
            return ViewNavigation.NavigateHome();
        }

        /// <summary>
        /// Raised when a new screen has been shown or a screen is being closed.
        /// This is used for state management commands so they can re-evaluate
        /// if their WhenCanExecute delegate is true or false.
        /// </summary>
        public event EventHandler ScreenChanged
        {
            // Handlers go straight to the inner navigation, so the first subscription forces the
            // lazy lookup.
            add
            {
                ViewNavigation.ScreenChanged += value;
            }

            remove
            {
                ViewNavigation.ScreenChanged -= value;
            }
        }

        /// <summary>
        /// Shows the view associated with the view model in the request.
        /// If the view has not been created, one will be created and the 
        /// view model will be set as its data context. If a view was already
        /// created, the view is shown without changing the data context.
        /// </summary>
        /// <param name="request">The screen request.</param>
        public Task ShowView( ScreenRequest request )
        {
            return ViewNavigation.ShowView( request );
        }

        #endregion
    }
}
