/*
 * Connects the moisture-curve selector control to a MoistureCurveListViewModel, which serves both
 * as the stored reference and as the DataContext for the markup. Rebinding goes in a set order:
 * the control unsubscribes from whatever ViewModel currently returns, then assigns and subscribes
 * to the new instance on the UI thread. If the caller is on another thread, the Dispatcher
 * marshals that work. The explicit IWinView members expose the underlying UserControl's sizing,
 * alignment and visibility, along with its input and lifetime events.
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
    /// Interaction logic for MoistureCurveSelector.xaml
    /// </summary>
    [AutoView(typeof(MoistureCurveListViewModel))]
    public partial class MoistureCurveSelector : UserControl, IView<MoistureCurveListViewModel>, IView, IWinView<MoistureCurveListViewModel>, IWinView
    {
        /// <summary>
        /// Written only by BindViewModel. While it is null, ViewModel falls back to reading
        /// DataContext.
        /// </summary>
        private MoistureCurveListViewModel _boundViewModel;

        #region Constructors
        public MoistureCurveSelector()
        {
            InitializeComponent();
        }
        #endregion //ctors

        #region MoistureCurveListViewModel
        /// <summary>
        /// The fallback lets a view model that was set on DataContext by other means still be
        /// found, though its events were never subscribed here.
        /// </summary>
        public MoistureCurveListViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// Passing null clears both _boundViewModel and DataContext and subscribes to nothing.
        /// </summary>
        public void BindViewModel(MoistureCurveListViewModel viewModel)
        {
            // ViewModel is read three times here, and off the UI thread each read may dispatch
            // through SafeCastDataContext when no view model is stored.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // Assigning DataContext requires the thread that owns the control, so the work runs
            // here only when CheckAccess confirms that thread.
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
                // This is the same sequence as the direct branch, run synchronously on the UI
                // thread. The caller waits until DataContext and the subscriptions are set.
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
        /// Reading a dependency property also needs the owning thread, so an off-thread caller
        /// blocks on Invoke for the cast result.
        /// </summary>
        private MoistureCurveListViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return this.DataContext as MoistureCurveListViewModel;

            return this.Dispatcher.Invoke(() => this.DataContext as MoistureCurveListViewModel);
        }

        /// <summary>
        /// Non-generic callers arrive here. A view model of the wrong type throws
        /// InvalidCastException at the cast.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((MoistureCurveListViewModel)viewModel);

        /// <summary>
        /// Ignores senders of other types and unsubscribes only from Disposed. It does not clear
        /// _boundViewModel or DataContext.
        /// </summary>
        private void WhenViewModelDisposed(object? sender, EventArgs e)
        {
            var vm = sender as MoistureCurveListViewModel;
            if (vm is null)
                return;

            vm.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var vm = sender as MoistureCurveListViewModel;
        }

        #endregion //MoistureCurveListViewModel Impl

        #region WinView Properties

        /// <summary>
        /// Each interface member simply reads or writes the corresponding base property, so
        /// interface callers change the control itself.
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
        /// Each event accessor forwards to the base control's event, so subscribing through the
        /// interface is the same as subscribing directly.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => base.DataContextChanged += value; remove => base.DataContextChanged -= value; }
        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => base.IsVisibleChanged += value; remove => base.IsVisibleChanged -= value; }
        event MouseButtonEventHandler IWinView.MouseDown { add => base.MouseDown += value; remove => base.MouseDown -= value; }
        event MouseButtonEventHandler IWinView.MouseUp { add => base.MouseUp += value; remove => base.MouseUp -= value; }
        event RoutedEventHandler IWinView.Loaded { add => base.Loaded += value; remove => base.Loaded -= value; }
        #endregion //WinView Events
    }
}
