/*
 * Hosts a license-selection view model in a WPF control and lets a button mark a license option as
 * selected. BindViewModel unhooks the current view model, then stores the new one, sets it as
 * DataContext and hooks its Disposed and PropertyChanged events. DataContext is touched only on
 * the dispatcher thread, with other threads marshalled synchronously. The ViewModel property
 * prefers the stored field and otherwise reads DataContext. The IWinView region forwards the
 * control's layout properties and events to code that holds only the interface.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ELBELIA.Alta.ViewModels.Licensing;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views.Licensing
{
    /// <summary>
    ///     Interaction logic for SelectLicense.xaml
    /// </summary>
    [AutoView(typeof(SelectLicenseViewModel))]
    public partial class SelectLicense :
        IView<SelectLicenseViewModel>, IWinView<SelectLicenseViewModel>
    {
        /// <summary>
        /// Written only by BindViewModel; while it is null, ViewModel uses DataContext instead.
        /// </summary>
        private SelectLicenseViewModel _boundViewModel;

        public SelectLicense()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Works only when the sender is a Button whose DataContext is a LicenseAssignmentOption,
        /// and then sets IsSelected to true; any other sender or context is ignored, and the
        /// handler never clears a selection.
        /// </summary>
        private void PrimaryGridOnMouseDown(object sender, RoutedEventArgs e)
        {
            var element = sender as Button;
            var viewModel = element?.DataContext as LicenseAssignmentOption;
            if (viewModel != null) viewModel.IsSelected = true;
        }

        /// <summary>
        /// The as cast makes this null, not an exception, when DataContext is unset or of another
        /// type.
        /// </summary>
        public SelectLicenseViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(SelectLicenseViewModel viewModel)
        {
            // Handlers come off the current view model before the new one is hooked, so binding
            // the same instance again leaves one subscription of each handler.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // Setting DataContext is allowed only on the dispatcher thread; from other threads
            // Dispatcher.Invoke runs the same steps and blocks until they finish.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                // A null view model clears the binding and hooks nothing.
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
        /// DataContext is read on the dispatcher thread, with other callers marshalled
        /// synchronously, since dependency properties can't be read from another thread.
        /// </summary>
        private SelectLicenseViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return DataContext as SelectLicenseViewModel;

            return Dispatcher.Invoke(() => DataContext as SelectLicenseViewModel);
        }

        /// <summary>
        /// The explicit cast throws InvalidCastException for any other view model type; null is
        /// passed on and unbinds.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SelectLicenseViewModel) viewModel);

        /// <summary>
        /// Removes only this handler from the disposed view model; senders of another type are
        /// ignored.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            var viewModel = sender as SelectLicenseViewModel;
            if (viewModel == null)
                return;

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SelectLicenseViewModel viewmodel = sender as SelectLicenseViewModel;
        }

        #region IWinView implementation

        /// <summary>
        /// Each member here forwards to this control's WPF member of the same name, so changes
        /// through IWinView act on the control itself.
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
        /// The event accessors pass handlers to the control's own events, so WPF raises them and
        /// removal needs the same delegate.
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
