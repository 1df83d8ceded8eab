/*
 * A WPF user control that shows a firmware setup view model. BindViewModel first detaches its
 * handlers from the current model. It then stores the new model both in a field and as the
 * DataContext, and attaches Disposed and PropertyChanged handlers, always doing this on the UI
 * thread. The ViewModel getter prefers the stored field and otherwise casts the DataContext, also
 * on the UI thread. The non-generic IView members forward to the typed ones.
 */
using System;
using System.Windows.Controls;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views.Setup
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateSetupScreen.xaml
    /// </summary>
    [AutoView(typeof(ViewModels.FirmwareSetupViewModel))]
    public partial class FirmwareUpdateSetupScreen : UserControl, IView<ViewModels.FirmwareSetupViewModel>, IWinView<ViewModels.FirmwareSetupViewModel>
    {
        #region Constructors

        /// <summary>
        /// Public Constructor
        /// </summary>
        public FirmwareUpdateSetupScreen()
        {
            InitializeComponent();
        }

        #endregion

        #region Binding Methods

        /// <summary>
        /// The view model this control shows information about
        /// </summary>
        public new ViewModels.FirmwareSetupViewModel ViewModel
        {
            // When nothing has been bound, a DataContext set from XAML or inherited from a parent
            // is used instead; a DataContext of another type yields null.
            get { return _boundViewModel ?? SafeCastDataContext(); }
        }

        /// <summary>
        /// Inherited from IView
        /// </summary>
        IViewModel IView.ViewModel
        {
            get { return this.ViewModel; }
        }

        /// <summary>
        /// Set only by BindViewModel, and takes precedence over DataContext in the ViewModel
        /// getter.
        /// </summary>
        ViewModels.FirmwareSetupViewModel _boundViewModel;

        /// <summary>
        /// Binds a view model to this view.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        public void BindViewModel(ViewModels.FirmwareSetupViewModel viewModel)
        {
            // Detaching from the old model first means rebinding doesn't leave this view
            // subscribed to two models; the old model may come from the DataContext fallback.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= this.WhenViewModelDisposed;
                ViewModel.PropertyChanged -= this.WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property and can only be set on the dispatcher's thread;
            // Invoke blocks the caller until the assignment finishes.
            if (this.Dispatcher.CheckAccess())
            {
                // update on UI thread
                _boundViewModel = viewModel;
                this.DataContext = viewModel;

                // Passing null clears both the field and the DataContext, and nothing is
                // subscribed.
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

        ViewModels.FirmwareSetupViewModel SafeCastDataContext()
        {
            if (this.Dispatcher.CheckAccess())
            {
                return this.DataContext as ViewModels.FirmwareSetupViewModel;
            }
            else
            {
                return this.Dispatcher.Invoke(() =>
                {
                    return this.DataContext as ViewModels.FirmwareSetupViewModel;
                });
            }
        }

        /// <summary>
        /// Inherited from IView
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel)
        {
            // The direct cast throws InvalidCastException for any other view model type, while
            // null passes through and unbinds.
            this.BindViewModel((ViewModels.FirmwareSetupViewModel)viewModel);
        }

        #endregion

        #region View Model Notifications

        /// <summary>
        /// Handles the event when the view model is disposed.
        /// </summary>
        void WhenViewModelDisposed(object sender, EventArgs e)
        {
            var viewModel = sender as ViewModels.FirmwareSetupViewModel;

            // Senders of any other type are ignored.
            if (viewModel == null)
            {
                return;
            }

            viewModel.Disposed -= this.WhenViewModelDisposed;
        }

        /// <summary>
        /// Handles the event when a view model property has changed.
        /// </summary>
        void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var viewModel = sender as ViewModels.FirmwareSetupViewModel;

        }

        #endregion
    }
}
