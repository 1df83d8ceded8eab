/*
 * Code-behind that keeps one ExitViewModel attached to the view at a time. BindViewModel detaches
 * handlers from the current model, then, on the dispatcher thread, stores the new one in a field
 * and in DataContext and subscribes to its Disposed and PropertyChanged events. The ViewModel
 * property prefers the stored field and otherwise reads DataContext through the dispatcher, so any
 * thread can read it. The non-generic IView members forward to these typed members.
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
    /// Interaction logic for ExitView.xaml
    /// </summary>
    [AutoView(typeof(ExitViewModel))]
    public partial class ExitView : IWinView<ExitViewModel>
    {
        private ExitViewModel _boundViewModel;

        public ExitView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If nothing was bound through BindViewModel, a model placed directly in DataContext is
        /// still returned; it is null when DataContext holds some other type.
        /// </summary>
        public ExitViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        public void BindViewModel(ExitViewModel viewModel)
        {
            // The previous model is read through ViewModel before being replaced, so its handlers
            // come off first; binding the same model twice therefore leaves one subscription, not
            // two.
            if (ViewModel is not null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property that must be set on the thread owning the view,
            // so callers on other threads are marshalled with a blocking Invoke.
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

        private ExitViewModel SafeCastDataContext()
        {
            return Dispatcher.CheckAccess()
                ? DataContext as ExitViewModel
                : Dispatcher.Invoke(() => DataContext as ExitViewModel);
        }

        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// A model of another type throws InvalidCastException here, while null passes through and
        /// leaves the view unbound.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ExitViewModel)viewModel);

        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            ExitViewModel viewModel = sender as ExitViewModel;
            if (viewModel is null)
            {
                return;
            }

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ExitViewModel viewModel = sender as ExitViewModel;
        }
    }
}
