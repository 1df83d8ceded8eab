/*
 * Lets a WPF control bind a PluginListViewModel, either directly or through the framework's IView
 * interface. BindViewModel first unhooks the Disposed and PropertyChanged handlers from the
 * current model. It then stores the new model and sets DataContext on the dispatcher thread,
 * marshalling with Dispatcher.Invoke when called from elsewhere. The ViewModel getter prefers the
 * stored field and falls back to whatever DataContext holds.
 */
using DorneBex.Core;
using ELBELIA.PluginManager.ViewModels;
using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System;
using System.ComponentModel;
using System.Windows;

namespace ELBELIA.PluginManager.Views
{
    [AutoView(typeof(PluginListViewModel))]
    public partial class PluginListScreen : UserControl, IWinView<PluginListViewModel>
    {
        public PluginListScreen()
        {
            InitializeComponent();
        }

        public PluginListViewModel ViewModel
        {
            // The fallback returns null when DataContext holds something other than a
            // PluginListViewModel.
            get { return _boundViewModel ?? SafeCastDataContext(); }
        }

        IViewModel IView.ViewModel
        {
            get { return ViewModel; }
        }

        private PluginListViewModel? _boundViewModel;

        public void BindViewModel(PluginListViewModel? viewModel)
        {
            // This runs on the calling thread; the getter marshals its DataContext read if needed,
            // so the handlers come off the model that is currently bound.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property and must be set on the control's dispatcher
            // thread. Invoke blocks until the assignment and subscriptions have finished.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel != null)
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
        /// Reads DataContext on the UI thread, synchronously through the dispatcher when called
        /// from another thread.
        /// </summary>
        private PluginListViewModel? SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
            {
                return DataContext as PluginListViewModel;
            }

            return Dispatcher.Invoke(() =>
            {
                return DataContext as PluginListViewModel;
            });
        }

        void IView.BindViewModel(IViewModel? viewModel)
        {
            // A null argument passes through the cast and clears the binding; a view model of any
            // other type throws InvalidCastException.
            this.BindViewModel((PluginListViewModel?)viewModel);
        }

        /// <summary>
        /// Only the Disposed handler is removed here; the stored field and DataContext keep the
        /// disposed model.
        /// </summary>
        private void WhenViewModelDisposed(object? sender, EventArgs e)
        {
            if (sender is not PluginListViewModel viewModel) { return; }
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Senders of other types are ignored; nothing else happens for a matching sender.
            if (sender is not PluginListViewModel viewModel) { return; }
        }
    }
}
