/*
 * Attaches a view model to a WPF control and keeps the two linked. BindViewModel detaches this
 * control's handlers from the current view model, then stores the new one, makes it the
 * DataContext and subscribes to its Disposed and PropertyChanged events. Steps that touch
 * DataContext run on the control's dispatcher thread, and calls from other threads are marshalled
 * synchronously. The IWinView members pass sizing, alignment, visibility and input events straight
 * through to the control.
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
    ///     Interaction logic for DefaultSpatialLegendView.xaml
    /// </summary>
    [AutoView(typeof(DefaultSpatialLegendViewModel))]
    public partial class DefaultSpatialLegendView :
        IView<DefaultSpatialLegendViewModel>, IWinView<DefaultSpatialLegendViewModel>
    {
        /// <summary>
        /// Set only by BindViewModel; while it is null, the ViewModel property looks at
        /// DataContext, so a view model assigned there by other means is still found.
        /// </summary>
        private DefaultSpatialLegendViewModel _boundViewModel;

        public DefaultSpatialLegendView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast uses as, so an empty DataContext, or one of another type, gives null rather
        /// than an exception.
        /// </summary>
        public DefaultSpatialLegendViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(DefaultSpatialLegendViewModel viewModel)
        {
            // Detaching before attaching means that rebinding the same instance leaves one
            // subscription of each handler, not two.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext may only be set on the dispatcher's thread; from any other thread the
            // same steps run inside Dispatcher.Invoke, which blocks until they finish.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                // A null argument clears the field and DataContext and subscribes to nothing.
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
        /// Dependency properties can't be read away from the dispatcher's thread, so other callers
        /// are marshalled synchronously before the cast.
        /// </summary>
        private DefaultSpatialLegendViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return DataContext as DefaultSpatialLegendViewModel;

            return Dispatcher.Invoke(() => DataContext as DefaultSpatialLegendViewModel);
        }

        /// <summary>
        /// The direct cast throws InvalidCastException for any other view model type; null passes
        /// through and unbinds.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((DefaultSpatialLegendViewModel) viewModel);

        /// <summary>
        /// Removes this handler from the view model that raised Disposed; a sender of any other
        /// type is ignored.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            var viewModel = sender as DefaultSpatialLegendViewModel;
            if (viewModel == null)
                return;

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DefaultSpatialLegendViewModel viewmodel = sender as DefaultSpatialLegendViewModel;
        }

        #region IWinView implementation

        /// <summary>
        /// Each member in this region forwards to the WPF member of the same name on this control,
        /// so reads and writes through IWinView act on the control itself.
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
        /// These accessors hand delegates straight to the control's own events, so WPF raises them,
        /// and removal needs the same delegate that was added.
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
