/*
 * Hosts the current screen. Binding a view model hands it the presenter resource. Every key press
 * goes to the view model before any control handles it. Once the window loads, the view model's
 * Load runs, and a failure is traced and shown as an error toast.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views;

/// <summary>
/// The field application's window: a host for the current screen.
/// </summary>
public partial class MainWindow : MirusWindow, IWpfShell
{
    public MainWindow()
    {
        Loaded += WhenLoaded;
        InitializeComponent();
        _ = new MainWindowCloseHelper(this, () => Task.CompletedTask);
    }

    public MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    public void BindViewModel(MainWindowViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.AttachViewPresenter((IViewPresenter)FindResource("ViewPresenter"));
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        ViewModel?.HandleKeyPress(e.Key, Keyboard.Modifiers);
    }

    private async void WhenLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The view model must be bound before the window loads; otherwise the null-forgiving
            // access throws here, and the catch below reports it.
            await ViewModel!.Load();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
            await ToastNotification.ShowError(ex.Message, "Load Failed");
        }
    }
}
