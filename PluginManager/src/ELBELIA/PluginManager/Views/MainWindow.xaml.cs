/*
 * Shell window that drives a MainWindowViewModel and answers messages from WeakReferenceMessenger.
 * On Loaded it shows a progress message while the model loads, and it reports failures as a toast.
 * It opens file dialogs on request, replies with the chosen files, and closes on a Close message.
 * Binding a model installs a PluginInstallerDropTarget built from that model as the window's
 * drag-and-drop handler; unbinding or the model's disposal removes it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using GongSolutions.Wpf.DragDrop;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Win32;
using ELBELIA.Alta.Views;
using ELBELIA.PluginManager.Messaging;
using ELBELIA.PluginManager.ViewModels;

namespace ELBELIA.PluginManager.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
[AutoView(typeof(MainWindowViewModel))]
[Injectable(InjectAs.Singleton)]
[Injectable<IWindowView>(InjectAs.ForwardSingleton)]
public partial class MainWindow : MirusWindow, IWpfShell, IWindowView, IWinView<MainWindowViewModel>
{
    private PluginInstallerDropTarget? _dropHandler;

    public MainWindow()
    {
        InitializeComponent();

        Loaded += WhenLoaded;
        WeakReferenceMessenger.Default.RegisterSafe<OpenFileDialogMsg>(this, WhenOpenFileDialogMsgReceived);
        WeakReferenceMessenger.Default.RegisterSafe<MainWindowMsg>(this, WhenMainWindowMsgReceived);
    }

    // See: https://learn.microsoft.com/en-us/dotnet/desktop/wpf/windows/how-to-use-system-commands?view=netframeworkdesktop-4.8
    private void CloseWindowExecuted(object? sender, ExecutedRoutedEventArgs e)
    {
        // Unlike a Close message, which closes only this window, this command ends the whole
        // application.
        if (Application.Current is not null)
        {
            Application.Current.Shutdown();
        }
    }

    // See: https://learn.microsoft.com/en-us/dotnet/desktop/wpf/windows/how-to-use-system-commands?view=netframeworkdesktop-4.8
    private void MinimizeWindowExecuted(object? sender, ExecutedRoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    #region Events ------------------------------

    /// <summary>
    /// An async void handler has no caller to receive its exceptions, so failures are caught,
    /// traced and shown as a toast here.
    /// </summary>
    private async void WhenLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var msg = await ProgressMessage.ShowAsync(status: "Loading...");
            // await using disposes the progress message whether Load completes or throws, so the
            // indicator is gone before the error toast appears.
            await using (msg)
            {
                await ViewModel.Load();
            }
        }
        catch (Exception err)
        {
            Trace.WriteLine(err.ToString());
            await ToastNotification.ShowError(err.Message, caption: "Load Failed");
        }
    }

    #endregion 

    #region Messages ------------------------------

    private void WhenMainWindowMsgReceived(object recipient, MainWindowMsg message)
    {
        switch (message.MsgType)
        {
            case MainWindowMsgType.Close:
                // BeginInvoke queues the close on the dispatcher instead of closing from inside
                // message delivery.
                Dispatcher.BeginInvoke(Close);
                break;
        }
    }

    private void WhenOpenFileDialogMsgReceived(object recipient, OpenFileDialogMsg message)
    {
        var dialog = new OpenFileDialog
        {
            Filter = message.Filter,
            CheckPathExists = message.CheckPathExists,
            CheckFileExists = message.CheckFileExists,
            Multiselect = message.Multiselect,
            InitialDirectory = message.InitialDirectory,
        };

        bool? result = dialog.ShowDialog();

        var response = new OpenFileDialogEventArgs
        {
            FileName = dialog.FileName,
            FileNames = dialog.FileNames,
            Result = result,
        };

        // The notification task is not awaited; SafeFireAndForget lets this handler return at once
        // while the result is delivered.
        message.NotifyResult(response).SafeFireAndForget();
    }

    #endregion

    #region Bind ViewModel ------------------------------

    private MainWindowViewModel? _boundViewModel;

    public MainWindowViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(MainWindowViewModel? viewModel)
    {
        // The old model is detached, including removal of its drop handler, before the new one is
        // stored, so two models are not wired to the window at once.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            OnViewModelUnbound(ViewModel);
        }

        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            if (viewModel is not null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                OnViewModelBound(viewModel);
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
                    OnViewModelBound(viewModel);
                }
            });
        }
    }

    private MainWindowViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as MainWindowViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as MainWindowViewModel);
    }

    void IView.BindViewModel(IViewModel? viewModel) => BindViewModel((MainWindowViewModel?)viewModel);

    #endregion

    #region View Model Events ------------------------------

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not MainWindowViewModel viewModel) return;
        viewModel.Disposed -= WhenViewModelDisposed;
        // A disposed model also loses its drop target; _boundViewModel and DataContext still refer
        // to it until BindViewModel runs again.
        OnViewModelUnbound(viewModel);
    }

    /// <summary>
    /// Occurs when a view model property has changed.
    /// </summary>
    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not MainWindowViewModel viewModel) return;
    }

    private void OnViewModelBound(MainWindowViewModel viewModel)
    {
        // A fresh drop target is built for each bound model, capturing CurrentPaths and
        // PluginLoggerFactory as they are at bind time.
        _dropHandler = new(viewModel, viewModel.CurrentPaths, viewModel.PluginLoggerFactory);

        // SetDropHandler sets a dependency property, so it must run on the dispatcher thread;
        // Invoke runs the work inline when already there.
        Dispatcher.Invoke(() =>
        {
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(this, _dropHandler);
        });
    }

    private void OnViewModelUnbound(MainWindowViewModel viewModel)
    {
        // Cleared first so the field releases the handler even when the dispatcher call below is
        // skipped or fails.
        _dropHandler = null;

        // After dispatcher shutdown begins, Invoke cannot run work, so removal is skipped; the
        // catches cover shutdown starting after this check.
        if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(this, null);
                });
            }
            catch (TaskCanceledException)
            {
                // Ignore -- can occur during shutdown
            }
            catch (InvalidOperationException)
            {
                // Ignore -- can occur during shutdown
            }
        }
    }

    #endregion
}
