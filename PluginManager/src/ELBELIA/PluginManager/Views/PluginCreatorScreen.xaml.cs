/*
 * Backs a WPF user control used to assemble a plugin from files and an image, tied to its view
 * model. Two click handlers open file dialogs. One offers each chosen file name to the view
 * model's AddFileCommand; the other stores one chosen image path in ImageFilePath. BindViewModel
 * unsubscribes from the view model currently reachable, then, on the dispatcher thread, records
 * the new one, sets DataContext and subscribes to Disposed and PropertyChanged. ViewModel returns
 * the recorded instance or DataContext cast to the view model type, and the IWinView members pass
 * the control's layout properties and events through that interface.
 */
using System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.PluginManager.Views
{
    [AutoView(typeof(ViewModels.PluginCreatorViewModel))]
    public partial class PluginCreatorScreen : UserControl, IWinView<ViewModels.PluginCreatorViewModel>
    {
        private ViewModels.PluginCreatorViewModel _boundViewModel;

        public PluginCreatorScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handlers here reach the view model through the ViewModel property, so they act on
        /// whichever instance is bound or set as DataContext.
        /// </summary>
        private void OnAddFileButtonClicked(object sender, RoutedEventArgs e)
        {
            // Multiselect lets several files come back from one dialog; each is handled separately
            // below.
            var fileDialog = new OpenFileDialog()
            {
                Multiselect = true
            };
            // ShowDialog returns true only when the user confirms a choice; on cancel nothing is
            // added.
            bool? result = fileDialog.ShowDialog();
            if (result.Value && fileDialog.FileNames != null)
            {
                foreach (string filename in fileDialog.FileNames)
                {
                    // CanExecute is checked per name, so names the command refuses are skipped
                    // without a message: with three files picked and one refused, two are added.
                    if (ViewModel.AddFileCommand.CanExecute(filename))
                    {
                        ViewModel.AddFileCommand.Execute(filename);
                    }
                }
            }
        }

        /// <summary>
        /// The dialog allows one existing .jpg, .jpeg or .png file and opens in the folder that
        /// Alta.MirusPaths returns for the user pictures path.
        /// </summary>
        private void OnBrowseImageFileClick(object sender, RoutedEventArgs e)
        {
            var fileDialog = new OpenFileDialog()
            {
                CheckPathExists = true,
                CheckFileExists = true,
                Multiselect = false,
                Filter = "Image Files|*.jpg;*.jpeg;*.png;",
                InitialDirectory = Alta.MirusPaths.Current.GetSpecialPath(Alta.MirusPaths.SpecialPath.UserPictures)
            };
            bool? result = fileDialog.ShowDialog();
            if (result.Value && fileDialog.FileName != null)
            {
                // The path goes straight into the view model property; unlike the add-file
                // handler, no command check runs first.
                ViewModel.ImageFilePath = fileDialog.FileName;
            }
        }

        #region View API

        /// <summary>
        /// The bound field wins; otherwise this yields DataContext as the view model type, or null
        /// if DataContext holds nothing or something else.
        /// </summary>
        public ViewModels.PluginCreatorViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// Passing null unbinds: the old view model loses its handlers and DataContext is cleared.
        /// </summary>
        public void BindViewModel(ViewModels.PluginCreatorViewModel viewModel)
        {
            // Detaching before the swap keeps a replaced view model from raising into this view,
            // and keeps a rebind of the same instance from doubling the handlers.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext belongs to the control's dispatcher thread; from another thread Invoke
            // performs the assignment and subscriptions there and blocks until done.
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
        /// On the UI thread the cast is done inline; elsewhere Dispatcher.Invoke runs it on the UI
        /// thread and returns the value.
        /// </summary>
        private ViewModels.PluginCreatorViewModel SafeCastDataContext()
        {
            if(Dispatcher.CheckAccess())
            {
                return DataContext as ViewModels.PluginCreatorViewModel;
            }
            else
            {
                return Dispatcher.Invoke(() => DataContext as ViewModels.PluginCreatorViewModel);
            }
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // A view model of any other type makes this cast throw InvalidCastException; null
            // passes through as an unbind.
            this.BindViewModel((ViewModels.PluginCreatorViewModel)viewModel);
        }

        /// <summary>
        /// Removes this view's Disposed handler from the disposing view model; other sender types
        /// are ignored.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            if(sender is not ViewModels.PluginCreatorViewModel viewModel)
            {
                return;
            }
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(sender is not ViewModels.PluginCreatorViewModel viewModel)
            {
                return;
            }
        }

        #endregion //View API

        #region IWinView

        /// <summary>
        /// Explicit IWinView members forward to the inherited control members through base, so
        /// interface callers change this control's real size, alignment and visibility.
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
        /// Event accessors attach handlers directly to the control's own events, sharing one
        /// invocation list with direct subscribers.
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
