/*
 * View for a ModuleViewModel, tied to it by the AutoView attribute. BindViewModel detaches from
 * the current view model, then stores the new one in a field and in DataContext on the UI thread,
 * and subscribes to its Disposed and PropertyChanged events. The ViewModel getter prefers the
 * stored field and falls back to DataContext. The non-generic IView members forward to the typed
 * ones.
 */
using ELBELIA.ServiceApp.ViewModel;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows.Controls;

namespace ELBELIA.ServiceApp.Views.Controls
{
    [AutoView(typeof(ModuleViewModel))]
    public partial class ModuleView : UserControl, IView<ModuleViewModel>, IView, IWinView<ModuleViewModel>, IWinView
    {
        public ModuleView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Set only by BindViewModel; while it is null, ViewModel reads DataContext instead.
        /// </summary>
        private ModuleViewModel? _boundViewModel;
        public ModuleViewModel? ViewModel
        {
            get => _boundViewModel ?? SafeCastDataContext();
        }

        public void BindViewModel(ModuleViewModel viewModel)
        {
            // Removing handlers that were never added is harmless, so this also covers a view
            // model that only arrived through DataContext.
            if (ViewModel is not null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property and can only be set on the dispatcher thread,
            // so calls from other threads are marshalled with a blocking Invoke.
            if (this.Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                this.DataContext = viewModel;

                // A null argument clears DataContext and subscribes to nothing.
                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    _boundViewModel = viewModel;
                    this.DataContext = viewModel;
                    if (viewModel != null)
                    {
                        viewModel.Disposed += WhenViewModelDisposed;
                        viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                    }
                });
            }
        }

        /// <summary>
        /// Returns null when DataContext holds anything other than a ModuleViewModel.
        /// </summary>
        private ModuleViewModel? SafeCastDataContext()
        {
            return this.Dispatcher.CheckAccess() ? (this.DataContext as ModuleViewModel) : this.Dispatcher.Invoke(() => this.DataContext as ModuleViewModel);
        }

        #region IView Implementation

        DorneBex.Mvvm.ViewModel.IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// The cast throws InvalidCastException for any other view model type; null passes through.
        /// </summary>
        void IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel) => BindViewModel((ModuleViewModel)viewModel);

        /// <summary>
        /// Removes only its own Disposed subscription from the view model that raised the event.
        /// </summary>
        private void WhenViewModelDisposed(object sender, System.EventArgs e)
        {
            if (sender is not ModuleViewModel vm) return;
            vm.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not ModuleViewModel vm) return;
        }

        #endregion
    }
}
