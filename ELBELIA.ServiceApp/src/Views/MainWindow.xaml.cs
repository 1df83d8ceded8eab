/*
 * Shell window that hosts the service application and presents a MainViewModel. Binding works as
 * in the other views, and it also hands the view model the ViewPresenter resource from the
 * window's XAML so that navigated screens appear inside this window. On Loaded it shows a progress
 * message while the view model loads, and reports any failure as a trace line and an error toast.
 * A close helper is given a shutdown callback, and command handlers close or minimize the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using ELBELIA.ServiceApp.ViewModel;
using ELBELIA.Alta;
using ELBELIA.Alta.Views;

namespace ELBELIA.ServiceApp.Views;

/// <summary>
/// Service app shell view (window).
/// 
/// Based on the Alta MainWindow class, but customized for service wrapper purposes.  This view window is created as and 
/// acts as the host for the service application.
/// </summary>
[AutoView(typeof(MainViewModel))]
[Injectable(InjectAs.Singleton)]
[Injectable<IWindowView>(InjectAs.ForwardSingleton)]
public partial class MainWindow : MirusWindow, IWpfShell, IView<MainViewModel>, IWindowView, IWinView<MainViewModel>
{
    private readonly MainWindowCloseHelper _windowCloseHelper;
    private MainViewModel? _boundViewModel;

    public MainWindow()
    {
        Loaded += WhenLoaded;
        InitializeComponent();
        // WhenShuttingDown is passed as the helper's shutdown callback and completes immediately.
        _windowCloseHelper = new MainWindowCloseHelper(this, WhenShuttingDown);
        // Restores the window where it was last closed and stores it again on close.
        _ = new WindowPlacementHelper(this);
    }

    public MainViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();
    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(MainViewModel? viewModel)
    {
        // Detaches from the previously bound view model first so it stops raising events into this
        // window after rebinding.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        if (Dispatcher.CheckAccess() == true)
        {
            AttachViewModel(viewModel);
        }
        else
        {
            // Invoke blocks until attaching finishes on the UI thread, so the binding is in place
            // when BindViewModel returns.
            Dispatcher.Invoke(() => AttachViewModel(viewModel));
        }
    }

    private void AttachViewModel(MainViewModel? viewModel)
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
    }

    private MainViewModel? SafeCastDataContext()
    {
        return (Dispatcher.CheckAccess() == true)
            ? DataContext as MainViewModel
            : Dispatcher.Invoke(() => DataContext as MainViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((MainViewModel?)viewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not MainViewModel viewModel) return;

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel viewModel) return;
    }

    private Task WhenShuttingDown()
    {
        return Task.CompletedTask;
    }

    private void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// As an async void handler nothing awaits it, so failures from showing the progress message or
    /// loading are caught here.
    /// </summary>
    private async void WhenLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // await using disposes the progress message when the try block exits, before the catch
            // runs, so it is gone before any error toast appears.
            await using var msg = await ProgressMessage.ShowAsync("Loading...");
            await ViewModel.Load();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
            await ToastNotification.ShowError(ex.Message, "Load Failed");
        }
    }

    private void MinimizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }
}
