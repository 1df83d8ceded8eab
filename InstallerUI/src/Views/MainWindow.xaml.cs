/*
 * WPF shell window that hosts the installer screens. It binds a MainWindowViewModel as its
 * DataContext, hooks the view model's events, and hands it the "ViewPresenter" resource where
 * screens are shown. Binding and DataContext reads are marshalled to the window's dispatcher
 * thread when called from elsewhere. Once loaded, it shows a progress message while the view model
 * loads and reports any failure as a toast. Closing is cancelled when the shutdown service refuses
 * it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using ELBELIA.Alta.Views;
using InstallerUI.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace InstallerUI.Views
{
    /// <summary>
    /// Hosts the installer screens and handles UI-based feedback.
    /// </summary>
    [AutoView(typeof(MainWindowViewModel))]
    public partial class MainWindow : MirusWindow, IWpfShell, IView<MainWindowViewModel>, IWindowView,
        IWinView<MainWindowViewModel>
    {
        /// <summary>
        /// Set by BindViewModel; ViewModel falls back to casting DataContext while this is still
        /// null.
        /// </summary>
        private MainWindowViewModel? _boundViewModel;

        public MainWindow()
        {
            Loaded += WhenLoaded;

            InitializeComponent();
        }

        public MainWindowViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(MainWindowViewModel viewModel)
        {
            // Unhooks the view model currently bound (or found in DataContext) so a rebind does
            // not leave the old one's handlers attached.
            if (ViewModel is not null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // On the UI thread the binding runs inline; otherwise the same steps run synchronously
            // through Dispatcher.Invoke, because DataContext and FindResource belong to the
            // window's thread.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                    // Screens are shown in the window's view presenter (declared in MainWindow.xaml).
                    viewModel.AttachViewPresenter((IViewPresenter)FindResource("ViewPresenter"));
                }

                return;
            }

            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                    // Screens are shown in the window's view presenter (declared in MainWindow.xaml).
                    viewModel.AttachViewPresenter((IViewPresenter)FindResource("ViewPresenter"));
                }
            });
        }

        private MainWindowViewModel? SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
            {
                return DataContext as MainWindowViewModel;
            }

            // Invoke blocks until the UI thread reads DataContext, so callers on other threads get
            // the value synchronously.
            return Dispatcher.Invoke(() => DataContext as MainWindowViewModel);
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // The cast throws InvalidCastException for any other view model type, while a null
            // passes through.
            BindViewModel((MainWindowViewModel)viewModel);
        }
        #region Event handlers

        private void WhenViewModelDisposed(object? sender, EventArgs e)
        {
            if (sender is not MainWindowViewModel viewModel)
            {
                return;
            }

            // Unsubscribes from the view model that raised the event; senders of other types are
            // ignored.
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not MainWindowViewModel viewModel)
            {
                return;
            }
        }

        private void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e) => Close();

        private async void WhenLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The progress message is disposed asynchronously when the try block ends, whether
                // Load succeeds or throws.
                await using var msg = await ProgressMessage.ShowAsync("Loading...");
                await ViewModel.Load();
            }
            catch (Exception ex)
            {
                // Because this handler is async void, exceptions must be caught here; otherwise
                // they would surface on the dispatcher and could crash the app.
                Trace.WriteLine(ex);
                await ToastNotification.ShowError(ex.Message, "Load Failed");
            }
        }


        /// <summary>
        /// Scrolls the <see cref="ScrollViewer"/> that raised the mouse wheel event by the wheel delta
        /// and marks the event as handled.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WhenMouseWheelIsPreviewed(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
            {
                return;
            }

            // Delta is positive when the wheel rolls away from the user, so subtracting it scrolls
            // up; for example, offset 300 with Delta 120 moves to 180.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Called when the window is being closed.
        /// 
        /// The <see cref="ShutdownService"/> is asked whether it is okay to exit the application;
        /// if not, closing is cancelled.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WhenWindowIsClosing(object sender, CancelEventArgs e)
        {
            if (!ShutdownService.CanShutdown())
            {
                e.Cancel = true;
            }
        }

        #endregion

    }
}
