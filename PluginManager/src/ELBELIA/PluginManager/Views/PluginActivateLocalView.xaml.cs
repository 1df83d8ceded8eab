/*
 * Hosts a WPF user control for its view model and keeps a typed reference to that view model next
 * to the control's DataContext. BindViewModel is the entry point. It detaches handlers from
 * whatever view model is currently reachable, then, on the dispatcher's thread, stores the new one
 * in the backing field, sets DataContext and attaches Disposed and PropertyChanged handlers. The
 * ViewModel property reads the field first and falls back to a typed read of DataContext,
 * marshalled to the UI thread when needed, so a view model set through XAML or inherited from a
 * parent is still found. The IWinView region exposes the control's own layout properties and
 * events through that interface.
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
    [AutoView(typeof(ViewModels.PluginActivateLocalViewModel))]
    public partial class PluginActivateLocalView : UserControl, IWinView<ViewModels.PluginActivateLocalViewModel>
    {
        /// <summary>
        /// Set only by BindViewModel; it stays null when DataContext is assigned some other way,
        /// and ViewModel then reads DataContext instead.
        /// </summary>
        private ViewModels.PluginActivateLocalViewModel _boundViewModel;

        public PluginActivateLocalView()
        {
            InitializeComponent();
        }

        #region View API

        /// <summary>
        /// The bound field wins; if nothing was bound this returns DataContext as the view model
        /// type, or null when DataContext is null or holds an object of another type.
        /// </summary>
        public ViewModels.PluginActivateLocalViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        /// <summary>
        /// The non-generic IView path returns the same typed instance, so both interfaces see one
        /// view model.
        /// </summary>
        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// Passing null unbinds: handlers on the previous view model are removed, DataContext is
        /// cleared and nothing new is attached.
        /// </summary>
        public void BindViewModel(ViewModels.PluginActivateLocalViewModel viewModel)
        {
            // Detaching first keeps a replaced view model from still raising into this view, and
            // keeps a rebind of the same instance from subscribing twice; ViewModel may resolve
            // through DataContext here, read on the UI thread.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property owned by the control's dispatcher, so a call
            // from another thread goes through Dispatcher.Invoke, which blocks until the
            // assignment and subscriptions have run.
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
        /// On the owning thread DataContext is read directly; from any other thread Invoke runs the
        /// same read synchronously and returns its result.
        /// </summary>
        private ViewModels.PluginActivateLocalViewModel SafeCastDataContext()
        {
            if(Dispatcher.CheckAccess())
            {
                return DataContext as ViewModels.PluginActivateLocalViewModel;
            }
            else
            {
                return Dispatcher.Invoke(() => DataContext as ViewModels.PluginActivateLocalViewModel);
            }
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // The direct cast throws InvalidCastException for a view model of another type, while
            // null casts fine and unbinds.
            this.BindViewModel((ViewModels.PluginActivateLocalViewModel)viewModel);
        }

        /// <summary>
        /// Removes this view's Disposed handler from the view model that raised the event; a sender
        /// of any other type is ignored.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            if(sender is not ViewModels.PluginActivateLocalViewModel viewModel)
            {
                return;
            }
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(sender is not ViewModels.PluginActivateLocalViewModel viewModel)
            {
                return;
            }
        }

        #endregion //View API

        #region IWinView

        /// <summary>
        /// These explicit members forward to the inherited FrameworkElement and UIElement members
        /// through base, so IWinView callers read and set the control's real layout state; the same
        /// properties stay public on the control itself.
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
        /// The accessors pass handlers straight to the control's own events, so a handler added
        /// through IWinView lands on the same invocation list as one added directly.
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
