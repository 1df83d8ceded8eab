/*
 * Code-behind that attaches an InstallConfirmationViewModel to the view and tracks it.
 * BindViewModel first removes this view's handlers from whatever model is current. It then assigns
 * the new model to both the backing field and DataContext on the UI thread and subscribes to its
 * events. Reading ViewModel returns the field when set, else DataContext cast to the model type,
 * with the read marshalled to the dispatcher when needed. The explicit IView implementation lets
 * framework code bind and read the model without knowing its concrete type.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System;
using System.ComponentModel;
using InstallerUI.ViewModels;

namespace InstallerUI.Views
{
    /// <summary>
    /// Interaction logic for InstallConfirmView.xaml
    /// </summary>
    [AutoView(typeof(InstallConfirmationViewModel))]
    public partial class InstallConfirmView : IWinView<InstallConfirmationViewModel>
    {
        private InstallConfirmationViewModel _boundViewModel;

        public InstallConfirmView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The field takes priority over DataContext, so an explicit bind wins even if DataContext
        /// is later changed elsewhere.
        /// </summary>
        public InstallConfirmationViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        public void BindViewModel(InstallConfirmationViewModel viewModel)
        {
            if (ViewModel is not null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // Field, DataContext and subscriptions are updated together inside one branch, so on
            // either thread the new model is never half-attached when this method returns.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    _boundViewModel = viewModel;
                    DataContext = viewModel;

                    if (viewModel is not null)
                    {
                        viewModel.Disposed += WhenViewModelDisposed;
                        viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                    }
                });
            }
        }

        /// <summary>
        /// Uses "as", so a DataContext of a different type or null gives null rather than throwing;
        /// Invoke blocks until the UI thread has read the value.
        /// </summary>
        private InstallConfirmationViewModel SafeCastDataContext()
        {
            return Dispatcher.CheckAccess()
                ? DataContext as InstallConfirmationViewModel
                : Dispatcher.Invoke(() => DataContext as InstallConfirmationViewModel);
        }

        IViewModel IView.ViewModel => ViewModel;

        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((InstallConfirmationViewModel)viewModel);

        /// <summary>
        /// Ignores senders that are not this model type; otherwise it removes this handler so the
        /// disposed model's event no longer references the view.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            InstallConfirmationViewModel viewModel = sender as InstallConfirmationViewModel;
            if (viewModel is null)
            {
                return;
            }

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InstallConfirmationViewModel viewModel = sender as InstallConfirmationViewModel;
        }
    }
}
