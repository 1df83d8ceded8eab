/*
 * Presents screens and dialogs through two WpfViewHost instances and notifications through a plain
 * ContentControl. Each show or hide call runs the host operation on that host's dispatcher thread,
 * calling it directly when already on that thread. It then raises a change for Content or
 * DialogContent so bindings re-read the host's View. The host's View changes again when animations
 * finish, so the hosts' ViewChanged events raise the same notifications a second time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace DorneBex.Wpf.Views;

public class WpfViewPresenter : ObservableObject, IViewPresenter
{
    public WpfViewPresenter()
    {
        ScreenHost = new();
        ScreenHost.ViewChanged += OnScreenHostViewChanged;
        DialogHost = new();
        DialogHost.ViewChanged += OnDialogHostViewChanged;
        NotificationHost = new();

        Dispatcher = new ApplicationDispatcher();
    }

    public WpfViewHost DialogHost { get; }
    public ContentControl NotificationHost { get; }
    public WpfViewHost ScreenHost { get; }

    public object? Content => ScreenHost.View;
    public object? DialogContent => DialogHost.View;

    public object? NotificationContent
    {
        get => NotificationHost.Content;
        set
        {
            // The content is set on the UI thread, but the change notification is raised on
            // whichever thread called the setter, after the dispatcher call returns.
            if (Dispatcher.CheckAccess())
                NotificationHost.Content = value;
            else
                Dispatcher.Invoke(() => NotificationHost.Content = value);

            OnPropertyChanged(nameof(NotificationContent));
        }
    }

    public async Task ShowView(object? nativeView, ScreenRequest request)
    {
        if (ScreenHost.Dispatcher.CheckAccess())
        {
            ScreenHost.Show(nativeView, request);
            // Raised right after Show, when View may still report a view that is animating out;
            // OnScreenHostViewChanged raises it again once the animation completes.
            OnPropertyChanged(nameof(Content));
        }
        else
        {
            // From another thread, the caller awaits until the host has run Show and raised the
            // notification.
            await ScreenHost.Dispatcher.InvokeAsync(() =>
            {
                ScreenHost.Show(nativeView, request);
                OnPropertyChanged(nameof(Content));
            });
        }
    }

    public IAsyncDispatcher Dispatcher { get; }

    public async Task ShowDialog(object? nativeView, ScreenRequest request)
    {
        if (DialogHost.Dispatcher.CheckAccess())
        {
            DialogHost.Show(nativeView, request);
            OnPropertyChanged(nameof(DialogContent));
        }
        else
        {
            await DialogHost.Dispatcher.InvokeAsync(() =>
            {
                DialogHost.Show(nativeView, request);
                OnPropertyChanged(nameof(DialogContent));
            });
        }
    }

    public async Task HideView(ScreenRequest request)
    {
        if (ScreenHost.Dispatcher.CheckAccess())
        {
            // Hide may leave the outgoing view on the grid while it animates, so Content is raised
            // again through ViewChanged when the view is removed.
            ScreenHost.Hide(request);
            OnPropertyChanged(nameof(Content));
        }
        else
        {
            await ScreenHost.Dispatcher.InvokeAsync(() =>
            {
                ScreenHost.Hide(request);
                OnPropertyChanged(nameof(Content));
            });
        }
    }

    public async Task HideDialog(ScreenRequest request)
    {
        if (DialogHost.Dispatcher.CheckAccess())
        {
            // Dialog hides follow the same path on the dialog host, and DialogContent is refreshed
            // again by OnDialogHostViewChanged once an exit animation completes.
            DialogHost.Hide(request);
            OnPropertyChanged(nameof(DialogContent));
        }
        else
        {
            await DialogHost.Dispatcher.InvokeAsync(() =>
            {
                DialogHost.Hide(request);
                OnPropertyChanged(nameof(DialogContent));
            });
        }
    }

    private void OnDialogHostViewChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(DialogContent));
    }

    private void OnScreenHostViewChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Content));
    }
}
