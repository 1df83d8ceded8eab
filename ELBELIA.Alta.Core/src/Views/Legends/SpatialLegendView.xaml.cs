/*
 * Attaches the spatial legend control to an ISpatialLegendViewModel, held in _boundViewModel and
 * also assigned as DataContext. BindViewModel releases the handlers on the previous view model
 * before wiring up the new one. It keeps every DataContext read and write on the UI thread through
 * the Dispatcher. ViewModel reads the stored reference first and otherwise casts DataContext to
 * the interface. IWinView is implemented explicitly by forwarding each member to the base
 * UserControl.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELBELIA.Alta.Spatial;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Views.Legends
{
    /// <summary>
    /// Interaction logic for SpatialLegendView.xaml
    /// </summary>
    [AutoView(typeof(ISpatialLegendViewModel))]
    public partial class SpatialLegendView : UserControl, IView<ISpatialLegendViewModel>, IView, IWinView<ISpatialLegendViewModel>, IWinView
    {
        /// <summary>
        /// Typed as the interface, so any implementation of ISpatialLegendViewModel can be bound.
        /// </summary>
        private ISpatialLegendViewModel _boundViewModel;

        #region Constructors
        public SpatialLegendView()
        {
            InitializeComponent();
        }
        #endregion //ctors

        #region ISpatialLegendView
        /// <summary>
        /// If nothing is bound, this is DataContext cast with as, so a DataContext that does not
        /// implement the interface yields null.
        /// </summary>
        public ISpatialLegendViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(ISpatialLegendViewModel viewModel)
        {
            // Unsubscribing from the current view model before storing the new one keeps a
            // replaced view model from still calling into this control, and keeps a rebound
            // instance from being subscribed twice.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // CheckAccess is true only on the control's UI thread, the only thread allowed to set
            // DataContext.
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
                // Invoke runs the assignment on the UI thread and waits for it to finish, so the
                // binding is complete when BindViewModel returns.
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
        /// Invoke is needed off-thread because reading DataContext from another thread also throws.
        /// </summary>
        private ISpatialLegendViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return this.DataContext as ISpatialLegendViewModel;

            return this.Dispatcher.Invoke(() => this.DataContext as ISpatialLegendViewModel);
        }

        /// <summary>
        /// The explicit cast rejects a view model that does not implement ISpatialLegendViewModel
        /// with InvalidCastException, and lets null through to unbind.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ISpatialLegendViewModel)viewModel);

        /// <summary>
        /// Only the Disposed subscription is removed here. The stored reference and DataContext
        /// remain until the next BindViewModel call.
        /// </summary>
        private void WhenViewModelDisposed(object? sender, EventArgs e)
        {
            var vm = sender as ISpatialLegendViewModel;
            if (vm is null)
                return;

            vm.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var vm = sender as ISpatialLegendViewModel;
        }

        #endregion //ISpatialLegendView Impl

        #region WinView Properties

        /// <summary>
        /// Each explicit member delegates to the base property, so layout changes made through
        /// IWinView apply to this control.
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
        /// Handlers passed through the interface are added to and removed from the base control's
        /// events themselves.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => base.DataContextChanged += value; remove => base.DataContextChanged -= value; }
        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => base.IsVisibleChanged += value; remove => base.IsVisibleChanged -= value; }
        event MouseButtonEventHandler IWinView.MouseDown { add => base.MouseDown += value; remove => base.MouseDown -= value; }
        event MouseButtonEventHandler IWinView.MouseUp { add => base.MouseUp += value; remove => base.MouseUp -= value; }
        event RoutedEventHandler IWinView.Loaded { add => base.Loaded += value; remove => base.Loaded -= value; }
        #endregion //WinView Events
    }
}
