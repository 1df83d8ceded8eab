/*
 * Base for screen view models driven by a typed screen change message. The appearing and appeared
 * callbacks store the message, and disappeared clears it. Disappearing and back navigation do
 * nothing here and are left to subclasses. The non-generic IScreenViewModel members cast the
 * message to T and forward to the typed ones. Each change of Message, including clearing it on
 * dispose, goes through the generated change hook to the virtual MessageChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace DorneBex.Mvvm.ViewModel;

public abstract partial class ScreenViewModel<T> : ViewModelBase, IScreenViewModel<T>
    where T : class, IScreenChangeMessage
{
    [ObservableProperty]
    private T? _message;

    IScreenChangeMessage? IScreenViewModel.Message => Message;

    protected ScreenViewModel()
    {
    }

    protected ScreenViewModel(ILogger logger) : base(logger)
    {
    }

    protected ScreenViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }

    public virtual Task OnAppeared(T message)
    {
        Message = message;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears Message whatever message is passed in.
    /// </summary>
    public virtual Task OnDisappeared(T? message)
    {
        Message = null;
        return Task.CompletedTask;
    }

    public virtual Task OnAppearing(T message)
    {
        Message = message;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Leaves Message set, so the screen keeps its data while it is disappearing.
    /// </summary>
    public virtual Task OnDisappearing(T? message, CancelEventArgs cancelEventArgs) => Task.CompletedTask;

    public virtual Task OnNavigateBack(BackNavigationArgs args) => Task.CompletedTask;

    /// <summary>
    /// A message that is not a T throws InvalidCastException here.
    /// </summary>
    Task IScreenViewModel.OnAppeared(IScreenChangeMessage message) => OnAppeared((T)message);

    Task IScreenViewModel.OnAppearing(IScreenChangeMessage message) => OnAppearing((T)message);

    Task IScreenViewModel.OnDisappeared(IScreenChangeMessage? message) => OnDisappeared((T?)message);

    /// <summary>
    /// A null message casts to null and is forwarded unchanged.
    /// </summary>
    Task IScreenViewModel.OnDisappearing(IScreenChangeMessage? message, CancelEventArgs cancelArgs) =>
        OnDisappearing((T)message, cancelArgs);

    /// <summary>
    /// Screens refuse back navigation unless they override this.
    /// </summary>
    public virtual bool CanNavigateBack() => false;
    public virtual void HandleQueryParameters(System.Collections.Specialized.NameValueCollection parameters) { }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            // Clearing Message raises the change hook, so MessageChanged sees the old message and
            // a null new value.
            Message = null;
        }
    }

    protected void InvalidateBackNavigation()
    {
        // Sent through the shared weak-reference messenger to any recipient registered for
        // BackNavigationArgs.
        WeakReferenceMessenger.Default.Send(BackNavigationArgs.Invalidate);
    }

    protected virtual void MessageChanged(T? oldValue, T? newValue) { }

    /// <summary>
    /// Generated property code calls this after each change of Message, which lets subclasses react
    /// through a virtual method.
    /// </summary>
    partial void OnMessageChanged(T? oldValue, T? newValue) => MessageChanged(oldValue, newValue);
}
