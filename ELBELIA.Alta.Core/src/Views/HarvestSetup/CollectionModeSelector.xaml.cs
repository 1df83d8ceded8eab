/*
 * Binds the collection-mode selector control to a CollectionModeSelectorViewModel, which is kept
 * in _boundViewModel and also set as the DataContext. BindViewModel first detaches this control's
 * handlers from the current view model. It then stores and subscribes to the new one on the UI
 * thread, going through the Dispatcher when it is called from another thread. ViewModel returns
 * the stored reference and falls back to casting DataContext. The IWinView members pass the base
 * control's layout properties and events through to callers that hold only the interface.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.HarvestSetup;

namespace ELBELIA.Alta.Views.HarvestSetup
{
    /// <summary>
    /// Interaction logic for CollectionModeSelector.xaml
    /// </summary>
    [AutoView(typeof(CollectionModeSelectorViewModel))]
    public partial class CollectionModeSelector : UserControl, IView<CollectionModeSelectorViewModel>, IView, IWinView<CollectionModeSelectorViewModel>, IWinView
    {
        private CollectionModeSelectorViewModel _boundViewModel;

        #region Constructors
        public CollectionModeSelector()
        {
            InitializeComponent();
        }
        #endregion //ctors

        #region CollectionModeSelectorViewModel
        /// <summary>
        /// Returns the bound view model when there is one; otherwise it returns DataContext cast
        /// with as, so a DataContext of another type gives null instead of throwing.
        /// </summary>
        public CollectionModeSelectorViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(CollectionModeSelectorViewModel viewModel)
        {
            // This runs before the new instance is stored, so it detaches from the previous view
            // model. Rebinding the same instance therefore ends with one handler per event, not
            // two.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property owned by the UI thread, and setting it from
            // another thread throws. CheckAccess takes the direct path only when the caller is
            // already on that thread.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                this.DataContext = viewModel;
                if(viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            }
            else
            {
                // Invoke blocks until the delegate has run, so the binding is in place when
                // BindViewModel returns, just as on the direct path.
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

        private CollectionModeSelectorViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return this.DataContext as CollectionModeSelectorViewModel;

            return this.Dispatcher.Invoke(() => this.DataContext as CollectionModeSelectorViewModel);
        }

        /// <summary>
        /// The cast throws InvalidCastException for any other view model type, while null passes
        /// through and clears the binding.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((CollectionModeSelectorViewModel)viewModel);

        /// <summary>
        /// Removes only the Disposed handler. _boundViewModel, DataContext and the PropertyChanged
        /// subscription stay as they are until BindViewModel is called again.
        /// </summary>
        private void WhenViewModelDisposed(object? sender, EventArgs e)
        {
            var vm = sender as CollectionModeSelectorViewModel;
            if (vm is null)
                return;

            vm.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var vm = sender as CollectionModeSelectorViewModel;
        }

        #endregion //CollectionModeSelectorViewModel Impl

        #region WinView Properties

        /// <summary>
        /// These explicit members can be reached only through an IWinView reference, and each one
        /// forwards reads and writes to the base control's own property of the same name.
        /// </summary>
        double IWinView.ActualHeight => base.ActualHeight;
        double IWinView.ActualWidth => base.ActualWidth;
        double IWinView.Height { get => base.Height; set => base.Height = value; }
        HorizontalAlignment IWinView.HorizontalAlignment { get => base.HorizontalAlignment; set => base.HorizontalAlignment = value; }
        bool IWinView.IsFocused => base.IsFocused;
        bool IWinView.IsVisible => base.IsVisible;
        Thickness IWinView.Margin { get => base.Margin; set => base.Margin = value; }
        double IWinView.MaxHeight { get => base.MaxHeight; set => base.MaxHeight = value; }
        double IWinView.MaxWidth { get => base.MaxWidth; set => base.MaxWidth = value; }
        double IWinView.MinHeight { get => base.MinHeight; set => base.MinHeight = value; }
        double IWinView.MinWidth { get => base.MinWidth; set => base.MinWidth = value; }
        object IWinView.Tag { get => base.Tag; set => base.Tag = value; }
        VerticalAlignment IWinView.VerticalAlignment { get => base.VerticalAlignment; set => base.VerticalAlignment = value; }
        Visibility IWinView.Visibility { get => base.Visibility; set => base.Visibility = value; }
        double IWinView.Width { get => base.Width; set => base.Width = value; }
        bool IWinView.IsLoaded => base.IsLoaded;

        #endregion //WinView Properties
        #region WinView Events

        /// <summary>
        /// Add and remove go straight to the base event, so a handler attached through IWinView
        /// fires exactly as one attached to the control directly.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => base.DataContextChanged += value; remove => base.DataContextChanged -= value; }
        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => base.IsVisibleChanged += value; remove => base.IsVisibleChanged -= value; }
        event MouseButtonEventHandler IWinView.MouseDown { add => base.MouseDown += value; remove => base.MouseDown -= value; }
        event MouseButtonEventHandler IWinView.MouseUp { add => base.MouseUp += value; remove => base.MouseUp -= value; }
        event RoutedEventHandler IWinView.Loaded { add => base.Loaded += value; remove => base.Loaded -= value; }
        #endregion //WinView Events
    }
}
