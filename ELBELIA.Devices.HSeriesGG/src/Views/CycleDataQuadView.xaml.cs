/*
 * Code-behind for the CycleDataQuadViewModel view. It keeps TopGrid and BottomGrid aligned with
 * the ScrollViewer's content and scrolls to the end when the view model changes. When the vertical
 * scroll bar shows or hides, or the control resizes, InvalidateColumnOffsets pads both grids on
 * the right by the scroll bar's width. Binding follows a store-then-subscribe pattern on the
 * dispatcher thread.
 */
using ELBELIA.Devices.HSeriesGG.ViewModels;
using DorneBex.Wpf;
using DorneBex.Mvvm;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace ELBELIA.Devices.HSeriesGG.Views
{
    /// <summary>
    /// Interaction logic for CycleDataQuadView.xaml
    /// </summary>
    [AutoView(typeof(CycleDataQuadViewModel))]
    public partial class CycleDataQuadView : UserControl, IView<CycleDataQuadViewModel>, IWinView<CycleDataQuadViewModel>
    {
        private CycleDataQuadViewModel _boundViewModel;

        public CycleDataQuadView()
        {
            // Hooked before InitializeComponent so a DataContext assigned while the XAML loads is
            // also caught.
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
            // ComputedVerticalScrollBarVisibility raises no change event of its own, so a
            // descriptor callback reruns the margin calculation. It must follow
            // InitializeComponent, which sets the ScrollViewer field.
            DependencyPropertyDescriptor
                .FromProperty(ScrollViewer.ComputedVerticalScrollBarVisibilityProperty, typeof(ScrollViewer))
                .AddValueChanged(ScrollViewer, (s, e) => { InvalidateColumnOffsets(); });
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateColumnOffsets();
        }

        private void InvalidateColumnOffsets()
        {
            if (ScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                // ActualWidth minus ViewportWidth is the width the scroll bar takes; for example
                // 500 minus 483 gives a 17-pixel right margin, matching the narrower content area.
                BottomGrid.Margin = new Thickness(0, 0, ScrollViewer.ActualWidth - ScrollViewer.ViewportWidth, 0);
                TopGrid.Margin = new Thickness(0, 0, ScrollViewer.ActualWidth - ScrollViewer.ViewportWidth, 0);
            }
            else
            {
                BottomGrid.Margin = new Thickness(0);
                TopGrid.Margin = new Thickness(0);
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is INotifyPropertyChanged viewModel)
            {
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                // Scrolls only while the scroll bar is shown, that is when content overflows; the
                // call is queued on the dispatcher rather than run inside the handler.
                Dispatcher.SafeBeginInvoke(() => { ScrollViewer.ScrollToEnd(); });
            }
        }

        public CycleDataQuadViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(CycleDataQuadViewModel viewModel)
        {
            if (ViewModel is not null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext and the hooks are set only on the dispatcher thread; off it,
            // Dispatcher.Invoke blocks the caller until the assignment finishes.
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

        private CycleDataQuadViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
            {
                return DataContext as CycleDataQuadViewModel;
            }

            return Dispatcher.Invoke(() => DataContext as CycleDataQuadViewModel);
        }

        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((CycleDataQuadViewModel)viewModel);

        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            if (sender is not CycleDataQuadViewModel viewModel)
            {
                return;
            }

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not CycleDataQuadViewModel viewModel)
            {
                return;
            }
        }
    }
}
