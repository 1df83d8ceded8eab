/*
 * Code-behind for the view showing an InstallFolderViewModel. It holds the bound model in a field,
 * mirrors it into DataContext, and listens for its Disposed and PropertyChanged events. All writes
 * to DataContext and the field happen on the view's dispatcher thread. Reads through ViewModel
 * fall back to a dispatcher-marshalled cast of DataContext when no model has been bound
 * explicitly.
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
    /// Interaction logic for InstallFolderView.xaml
    /// </summary>
    [AutoView(typeof(InstallFolderViewModel))]
    public partial class InstallFolderView : IWinView<InstallFolderViewModel>
    {
        private InstallFolderViewModel _boundViewModel;

        public InstallFolderView()
        {
            InitializeComponent();
        }

        public InstallFolderViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        public void BindViewModel(InstallFolderViewModel viewModel)
        {
            // Unsubscribing runs on the calling thread before any dispatcher switch; when no model
            // is present (first bind or after a null bind) this step is skipped.
            if (ViewModel is not null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // CheckAccess avoids the cost of Invoke when already on the UI thread; the else branch
            // repeats the same three steps inside the dispatcher call.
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

                    // Passing null clears the field and DataContext without subscribing, which
                    // detaches the view from any model.
                    if (viewModel is not null)
                    {
                        viewModel.Disposed += WhenViewModelDisposed;
                        viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                    }
                });
            }
        }

        private InstallFolderViewModel SafeCastDataContext()
        {
            // Example: called from a worker thread with DataContext holding an
            // InstallFolderViewModel, the cast runs on the UI thread and that instance is returned
            // to the caller.
            return Dispatcher.CheckAccess()
                ? DataContext as InstallFolderViewModel
                : Dispatcher.Invoke(() => DataContext as InstallFolderViewModel);
        }

        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// The cast throws InvalidCastException for a model of another type; a null argument is
        /// allowed and unbinds.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((InstallFolderViewModel)viewModel);

        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            InstallFolderViewModel viewModel = sender as InstallFolderViewModel;
            if (viewModel is null)
            {
                return;
            }

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InstallFolderViewModel viewModel = sender as InstallFolderViewModel;
        }
    }
}
