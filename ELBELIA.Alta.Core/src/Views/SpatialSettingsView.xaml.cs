using System;
using System.Windows.Controls;

using ELBELIA.Alta.Spatial;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views
{
    /// <summary>
    /// Interaction logic for SpatialSettingsView.xaml
    /// </summary>
    [AutoView(typeof(ISpatialSettingsViewModel))]
    public partial class SpatialSettingsView : UserControl, IView<ISpatialSettingsViewModel>, IWinView<ISpatialSettingsViewModel>
    {
        #region Constructors

        /// <summary>
        /// Public Constructor
        /// </summary>
        public SpatialSettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Binding Methods

        /// <summary>
        /// The view model this control shows information about
        /// </summary>
        public new ISpatialSettingsViewModel ViewModel
        {
            // Returns the explicitly bound view model when there is one, otherwise whatever
            // DataContext holds if it is an ISpatialSettingsViewModel, so a view model set by XAML
            // binding alone is still seen.
            get { return _boundViewModel ?? SafeCastDataContext(); }
        }

        /// <summary>
        /// Inherited from IView
        /// </summary>
        IViewModel IView.ViewModel
        {
            get { return this.ViewModel; }
        }

        ISpatialSettingsViewModel _boundViewModel;

        /// <summary>
        /// Binds a view model to this view.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        public void BindViewModel(ISpatialSettingsViewModel viewModel)
        {
            // Unhooks the previous view model first so a rebind never leaves this view subscribed
            // to an old view model; calling it again with the same instance does not double the
            // handlers.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= this.WhenViewModelDisposed;
                ViewModel.PropertyChanged -= this.WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property and may only be set on the dispatcher thread,
            // so calls from other threads are marshalled with a blocking Invoke.
            if (this.Dispatcher.CheckAccess())
            {
                // update on UI thread
                _boundViewModel = viewModel;
                this.DataContext = viewModel;

                // Passing null clears the binding and DataContext without subscribing anything.
                if (viewModel != null)
                {
                    viewModel.Disposed += this.WhenViewModelDisposed;
                    viewModel.PropertyChanged += this.WhenViewModelPropertyChanged;
                }
            }
            else
            {
                // updates on UI thread
                this.Dispatcher.Invoke(() =>
                {
                    _boundViewModel = viewModel;
                    this.DataContext = viewModel;

                    if (viewModel != null)
                    {
                        viewModel.Disposed += this.WhenViewModelDisposed;
                        viewModel.PropertyChanged += this.WhenViewModelPropertyChanged;
                    }
                });
            }
        }

        /// <summary>
        /// Reads DataContext on the UI thread, marshalling when needed; returns null when
        /// DataContext is empty or of another type.
        /// </summary>
        ISpatialSettingsViewModel SafeCastDataContext()
        {
            if (this.Dispatcher.CheckAccess())
            {
                return this.DataContext as ISpatialSettingsViewModel;
            }
            else
            {
                return this.Dispatcher.Invoke(() =>
                {
                    return this.DataContext as ISpatialSettingsViewModel;
                });
            }
        }

        /// <summary>
        /// Inherited from IView
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel)
        {
            // Throws InvalidCastException if given a view model of another type; null passes
            // through and unbinds.
            this.BindViewModel((ISpatialSettingsViewModel)viewModel);
        }

        #endregion

        #region View Model Notifications

        /// <summary>
        /// Handles the event when the view model is disposed.
        /// </summary>
        void WhenViewModelDisposed(object sender, EventArgs e)
        {
            var viewModel = sender as ISpatialSettingsViewModel;

            if (viewModel == null)
            {
                return;
            }

            // Only the Disposed handler is removed here; the PropertyChanged handler and
            // _boundViewModel stay until the next BindViewModel call.
            viewModel.Disposed -= this.WhenViewModelDisposed;
        }

        /// <summary>
        /// Handles the event when a view model property has changed.
        /// </summary>
        void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var viewModel = sender as ISpatialSettingsViewModel;

        }

        #endregion
    }
}
