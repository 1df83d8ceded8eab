/*
 * Ties a WPF user control to its view model by keeping a typed reference beside the DataContext.
 * Callers bind through BindViewModel, which unsubscribes from the view model currently reachable,
 * then, on the control's dispatcher thread, records the new one, assigns DataContext and
 * subscribes to its Disposed and PropertyChanged events. Reading ViewModel returns the recorded
 * instance or, failing that, DataContext cast to the view model type, fetched through the
 * dispatcher when called off the UI thread. The IWinView members hand the control's size,
 * alignment, visibility and input events to code that only holds the interface.
 */
using System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.PluginManager.Views
{
    [AutoView(typeof(ViewModels.PluginActivateOnlineViewModel))]
    public partial class PluginActivateOnlineView : UserControl, IWinView<ViewModels.PluginActivateOnlineViewModel>
    {
        /// <summary>
        /// Written only in BindViewModel; when it is null, ViewModel relies on whatever DataContext
        /// holds.
        /// </summary>
        private ViewModels.PluginActivateOnlineViewModel _boundViewModel;

        public PluginActivateOnlineView()
        {
            InitializeComponent();
        }

        #region View API

        /// <summary>
        /// Falls back to DataContext so a view model supplied by XAML or an ancestor is still
        /// returned; the result is null if DataContext is not this view model type.
        /// </summary>
        public ViewModels.PluginActivateOnlineViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        /// <summary>
        /// Routes the untyped IView property to the typed one, so both report the same instance.
        /// </summary>
        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// A null argument clears DataContext and leaves no view model subscribed.
        /// </summary>
        public void BindViewModel(ViewModels.PluginActivateOnlineViewModel viewModel)
        {
            // Unsubscribing before the swap stops the old view model from calling into this view
            // and avoids duplicate handlers when the same instance is bound again.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // Dependency properties such as DataContext may only be set on the thread that owns
            // the control; Invoke runs the same steps there and returns after they finish.
            if (Dispatcher.CheckAccess())
            {
                //this thread has access, so just set it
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
                //The dispatcher associated with this thread does NOT have access, so have to invoke down the
                // the right thread.
                this.Dispatcher.Invoke(() =>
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
        /// Reading DataContext off the owning thread goes through Dispatcher.Invoke, which waits
        /// for the UI thread and passes back the cast result.
        /// </summary>
        private ViewModels.PluginActivateOnlineViewModel SafeCastDataContext()
        {
            if(Dispatcher.CheckAccess())
            {
                return DataContext as ViewModels.PluginActivateOnlineViewModel;
            }
            else
            {
                return Dispatcher.Invoke(() => DataContext as ViewModels.PluginActivateOnlineViewModel);
            }
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // An argument of another view model type fails the cast with InvalidCastException;
            // null is passed on and unbinds.
            this.BindViewModel((ViewModels.PluginActivateOnlineViewModel)viewModel);
        }

        /// <summary>
        /// Drops only this view's Disposed subscription on the sender; senders of other types are
        /// left alone.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            if(sender is not ViewModels.PluginActivateOnlineViewModel viewModel)
            {
                return;
            }
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(sender is not ViewModels.PluginActivateOnlineViewModel viewModel)
            {
                return;
            }
        }

        #endregion //View API

        #region IWinView

        /// <summary>
        /// Each explicit IWinView member delegates to the base control property or event, so
        /// setting Width or Visibility through the interface changes this control directly.
        /// </summary>
        double IWinView.ActualHeight => base.ActualHeight;
        double IWinView.ActualWidth => base.ActualWidth;
        double IWinView.Height
        {
            get { return base.Height; }
            set { base.Height = value; }
        }
        HorizontalAlignment IWinView.HorizontalAlignment
        {
            get { return base.HorizontalAlignment; }
            set { base.HorizontalAlignment = value; }
        }
        bool IWinView.IsFocused => base.IsFocused;
        bool IWinView.IsVisible => base.IsVisible;
        Thickness IWinView.Margin
        {
            get { return base.Margin; }
            set { base.Margin = value; }
        }
        double IWinView.MaxHeight
        {
            get { return base.MaxHeight; }
            set { base.MaxHeight = value; }
        }
        double IWinView.MaxWidth
        {
            get { return base.MaxWidth; }
            set { base.MaxWidth = value; }
        }
        double IWinView.MinHeight
        {
            get { return base.MinHeight; }
            set { base.MinHeight = value; }
        }
        double IWinView.MinWidth
        {
            get { return base.MinWidth; }
            set { base.MinWidth = value; }
        }
        object IWinView.Tag
        {
            get { return base.Tag; }
            set { base.Tag = value; }
        }
        VerticalAlignment IWinView.VerticalAlignment
        {
            get { return base.VerticalAlignment; }
            set { base.VerticalAlignment = value; }
        }
        Visibility IWinView.Visibility
        {
            get { return base.Visibility; }
            set { base.Visibility = value; }
        }
        double IWinView.Width
        {
            get { return base.Width; }
            set { base.Width = value; }
        }
        bool IWinView.IsLoaded => base.IsLoaded;
        /// <summary>
        /// Handlers added or removed through the interface act on the control's own event, so
        /// either path can remove a handler added by the other.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add { base.DataContextChanged += value; }
            remove { base.DataContextChanged -= value; }
        }
        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add { base.IsVisibleChanged += value; }
            remove { base.IsVisibleChanged -= value; }
        }
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
        {
            add { base.MouseDown += value; }
            remove { base.MouseDown -= value; }
        }
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
        {
            add { base.MouseUp += value; }
            remove { base.MouseUp -= value; }
        }
        event RoutedEventHandler IWinView.Loaded
        {
            add { base.Loaded += value; }
            remove { base.Loaded -= value; }
        }

        #endregion //IWinView
    }
}
