/*
 * Binds a view model to a WPF control and keeps its event subscriptions in step with that binding.
 * BindViewModel first unhooks the current view model, found either in a field or in DataContext,
 * and then stores the new one, sets it as DataContext and hooks its Disposed and PropertyChanged
 * events. Assignments to DataContext are kept on the dispatcher thread. The IWinView region
 * exposes the control's layout properties and events to code that holds only the interface.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.Alta.Spatial;

namespace ELBELIA.Alta.Views.Legends
{
    /// <summary>
    ///     Interaction logic for HeatMapLegendView.xaml
    /// </summary>
    [AutoView(typeof(HeatMapLegendViewModel))]
    public partial class HeatMapLegendView :
        IView<HeatMapLegendViewModel>, IWinView<HeatMapLegendViewModel>
    {
        /// <summary>
        /// Holds the view model passed to BindViewModel; when null, ViewModel falls back to a typed
        /// read of DataContext.
        /// </summary>
        private HeatMapLegendViewModel _boundViewModel;

        public HeatMapLegendView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the stored field when set; otherwise it returns DataContext as this type, which
        /// is null for an unset or differently typed context.
        /// </summary>
        public HeatMapLegendViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(HeatMapLegendViewModel viewModel)
        {
            // Unhooking the previous view model first stops a replaced instance from keeping this
            // control subscribed and stops a rebound instance from being hooked twice.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // When called from the dispatcher thread the steps run inline; otherwise
            // Dispatcher.Invoke runs them there and waits, since DataContext can't be set from
            // another thread.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                // Passing null leaves the control with no DataContext and no subscriptions.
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
                    DataContext = viewModel;

                    if (viewModel != null)
                    {
                        viewModel.Disposed += WhenViewModelDisposed;
                        viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                    }
                });
            }
        }

        /// <summary>
        /// Reading DataContext also needs the dispatcher thread, so calls from other threads wait
        /// on Dispatcher.Invoke.
        /// </summary>
        private HeatMapLegendViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return DataContext as HeatMapLegendViewModel;

            return Dispatcher.Invoke(() => DataContext as HeatMapLegendViewModel);
        }

        /// <summary>
        /// Non-generic entry point: the cast throws InvalidCastException for a different view model
        /// type, while null unbinds.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((HeatMapLegendViewModel) viewModel);

        /// <summary>
        /// Detaches this handler from the view model that raised Disposed; if the sender is not of
        /// this type, nothing is done.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            var viewModel = sender as HeatMapLegendViewModel;
            if (viewModel == null)
                return;

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            HeatMapLegendViewModel viewmodel = sender as HeatMapLegendViewModel;
        }

        #region IWinView implementation

        /// <summary>
        /// Every member here reads or writes the WPF member of the same name, so IWinView callers
        /// change this control directly.
        /// </summary>
        double IWinView.ActualHeight => ActualHeight;
        double IWinView.ActualWidth => ActualWidth;
        double IWinView.Height { get => Height; set => Height = value; }
        HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
        bool IWinView.IsFocused => IsFocused;
        bool IWinView.IsVisible => IsVisible;
        Thickness IWinView.Margin { get => Margin; set => Margin = value; }
        double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }
        double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
        double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
        double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
        object IWinView.Tag { get => Tag; set => Tag = value; }
        VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
        Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
        double IWinView.Width { get => Width; set => Width = value; }

        bool IWinView.IsLoaded => IsLoaded;

        /// <summary>
        /// Subscriptions made through IWinView go onto the control's own events and are removed
        /// with the same delegate.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => DataContextChanged += value;
            remove => DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => IsVisibleChanged += value;
            remove => IsVisibleChanged -= value;
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
        {
            add => MouseDown += value;
            remove => MouseDown -= value;
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
        {
            add => MouseUp += value;
            remove => MouseUp -= value;
        }

        event System.Windows.RoutedEventHandler IWinView.Loaded
        {
            add => Loaded += value;
            remove => Loaded -= value;
        }

        #endregion
    }
}
