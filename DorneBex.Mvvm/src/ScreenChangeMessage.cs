/*
 * A screen request that tracks its own show and hide lifecycle. Show and Hide set request flags
 * and hand the message to ScreenChangerHub. The view host then drives the explicit
 * IViewNavigationControl callbacks (appearing, appeared, disappearing, disappeared), which set
 * IsShowing, HasBeenShown and HasBeenHidden, clear the request flags and raise the Showing and
 * Hidden events. The generic subclass binds a typed view model, assigning it when the screen
 * appears and disposing it after disappearance when ViewContext is None. Query parameters from an
 * absolute URI reach HandleQueryParameters at construction, and GetQueryParameters collects them
 * back through AddQueryParameters.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Web;
using System.ComponentModel;

namespace DorneBex.Mvvm;

public abstract partial class ScreenChangeMessage : ObservableObject, IViewNavigationControl, IScreenChangeMessage, ITokenizableScreenChangeMessage, ITokenizedScreenChangeMessage
{
    /// <summary>
    /// The generated IsShowing property calls OnIsShowingChanged, which sets HasBeenShown the first
    /// time the screen shows.
    /// </summary>
    [ObservableProperty] private bool _isShowing;

    private IViewModel? _viewModel;

    /// <summary>
    /// Used by the generic subclass's context constructors, which then overwrite ViewContext.
    /// </summary>
    internal ScreenChangeMessage()
    {
        ViewContext = ViewContext.None;
        NewInstance = true;
    }

    protected ScreenChangeMessage(Uri uri)
    {
        ViewContext = ViewContext.None;
        NewInstance = true;
        // Relative URIs and URIs without a query skip parsing. HandleQueryParameters is virtual
        // and called from the constructor, so an override runs before any derived constructor
        // body.
        if (uri.IsAbsoluteUri && !string.IsNullOrEmpty(uri.Query))
        {
            NameValueCollection queryString = HttpUtility.ParseQueryString(uri.Query);
            HandleQueryParameters(queryString);
        }
    }

    public AnimationType Animation { get; set; }
    public bool HasBeenHidden { get; private set; }

    public bool HasBeenShown { get; private set; }

    public bool IsBackPrevented { get; set; }

    public bool IsBackRequired { get; set; }

    public bool IsHideRequested { get; private set; }

    public bool IsNavigationPrevented { get; set; }

    public bool IsReshow { get; private set; }

    public bool IsShowRequested { get; private set; }

    public bool NewInstance { get; set; }

    public NotificationPriority Priority { get; set; }

    public ScreenRequestType Type { get; set; }

    public ViewContext ViewContext { get; set; }

    /// <summary>
    /// Stays "default" until Tokenize is called through the interface.
    /// </summary>
    public string Token { get; private set; } = "default";
    void ITokenizableScreenChangeMessage.Tokenize(string token) => Token = token;

    IViewModel? IViewNavigationControl.ViewModel
    {
        get => _viewModel;
        set
        {
            // Only a changed reference triggers OnNavigationSetViewModel, so assigning the same
            // view model again does nothing.
            if (_viewModel != value)
            {
                _viewModel = value;
                OnNavigationSetViewModel(value);
            }
        }
    }

    async Task IViewNavigationControl.OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        ((IViewNavigationControl)this).ViewModel = viewModel;
        // The view model is stored before the virtual OnAppearing runs, so overrides already see
        // it.
        await OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    async Task IViewNavigationControl.OnDisappearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        await OnDisappearing(viewHost, viewModel!, IsReshow, cancelEventArgs);
        // If a handler cancelled the disappearance, the hide request is dropped so a later Hide is
        // accepted again.
        if (cancelEventArgs.Cancel)
        {
            IsHideRequested = false;
        }
    }

    async Task IViewNavigationControl.OnAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
    {
        await OnAppeared(viewHost, viewModel!, isReshow).ConfigureAwait(false);
    }

    Task IViewNavigationControl.OnDisappeared(IViewNavigation viewHost)
    {
        return OnDisappeared(viewHost);
    }

    public static async Task<ScreenChangeMessage<T>> Show<T>(ViewContext context, T? viewModel = null)
        where T : ViewModelBase, IScreenViewModel
    {
        // The view model may be null. The message is returned only after Show completes.
        var msg = new ScreenChangeMessage<T>(viewModel, context);
        await msg.Show().ConfigureAwait(false);
        return msg;
    }

    public abstract IViewModel GetViewModel();

    public abstract Type GetViewModelType();

    public event EventHandler<AsyncEventArgs>? Hidden;

    public event EventHandler? Invalidate;

    public event EventHandler<EventArgs>? IsShowingChanged;

    public NameValueCollection GetQueryParameters()
    {
        var queryParameters = new NameValueCollection();
        AddQueryParameters(queryParameters);
        return queryParameters;
    }

    public async Task Hide()
    {
        // A hide already in progress makes further calls return immediately.
        if (IsHideRequested)
        {
            return;
        }

        IsHideRequested = true;
        try
        {
            await HideScreen();
        }
        finally
        {
            // If the hub call ended or threw without the screen actually disappearing, the flag is
            // reset so Hide can be tried again.
            if (IsHideRequested && HasBeenHidden == false)
            {
                IsHideRequested = false;
            }
        }
    }

    public virtual void RaiseInvalidate()
    {
        Invalidate?.Invoke(this, EventArgs.Empty);
    }

    public Task Show()
    {
        // Ignored while a show is pending or the screen is already showing. The completed task
        // returned here does not wait for the pending show.
        if (IsShowRequested || IsShowing)
        {
            return Task.CompletedTask;
        }

        IsShowRequested = true;
        // Clearing the hide flag lets a Hide issued after this Show go through.
        IsHideRequested = false;
        return ShowScreen();
    }

    public event EventHandler<AsyncEventArgs>? Showing;

    protected internal virtual async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        try
        {
            IsReshow = isReshow;
            // IsShowing is set before Showing fires, so handlers see the screen as shown. The
            // finally clears the pending-show flag even if a handler throws.
            IsShowing = true;
            await RaiseShowing().ConfigureAwait(false);
        }
        finally
        {
            IsShowRequested = false;
        }
    }

    protected internal virtual Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        IsReshow = isReshow;
        // Marks a show as pending even when the host started the appearance itself, so Show calls
        // made during the transition are ignored.
        IsShowRequested = true;
        IsHideRequested = false;
        return Task.CompletedTask;
    }

    protected internal virtual async Task OnDisappeared(IViewNavigation viewHost)
    {
        try
        {
            // Set before Hidden fires and never reset afterwards.
            HasBeenHidden = true;
            IsShowing = false;
            await RaiseHidden().ConfigureAwait(false);
        }
        finally
        {
            // Both flags are cleared in finally, so a later Show or Hide is accepted even if a
            // Hidden handler throws.
            IsHideRequested = false;
            IsShowRequested = false;
        }
    }

    protected internal virtual Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        // A disappearance the host started without Hide still counts as a pending hide, unless it
        // was cancelled.
        IsHideRequested = cancelEventArgs.Cancel == false;
        return Task.CompletedTask;
    }

    protected virtual void AddQueryParameters(NameValueCollection nameValueCollection)
    {
    }

    protected virtual void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
    }

    protected virtual Task HideScreen()
    {
        return ScreenChangerHub.SendHideScreenRequest(this);
    }

    protected virtual void OnNavigationSetViewModel(IViewModel? value)
    {
    }

    protected async ValueTask RaiseHidden()
    {
        await Hidden.InvokeAsync(this, new AsyncEventArgs());
    }

    protected virtual void RaiseIsShowingChanged()
    {
        IsShowingChanged?.Invoke(this, EventArgs.Empty);
    }

    protected async ValueTask RaiseShowing()
    {
        await Showing.InvokeAsync(this, new AsyncEventArgs());
    }

    protected virtual Task ShowScreen()
    {
        return ScreenChangerHub.SendShowScreenRequest(this);
    }

    partial void OnIsShowingChanged(bool value)
    {
        if (value)
        {
            HasBeenShown = true;
        }
    }

}

/// <summary>
/// Typed variant whose ViewModel reads and writes through the interface property, so setting it
/// also calls OnSetViewModel.
/// </summary>
public class ScreenChangeMessage<T> : ScreenChangeMessage
    where T : IViewModel, IScreenViewModel
{
    public ScreenChangeMessage(T? viewmodel, ViewContext context)
    {
        ViewModel = viewmodel;
        ViewContext = context;
    }

    public ScreenChangeMessage(ViewContext context)
    {
        ViewContext = context;
    }

    protected ScreenChangeMessage(Uri uri) : base(uri)
    {
    }

    public T? ViewModel
    {
        // The cast throws InvalidCastException if the stored view model is not a T.
        get => (T?)GetViewModel();
        protected set => ((IViewNavigationControl)this).ViewModel = value;
    }

    public override IViewModel? GetViewModel()
    {
        return ((IViewNavigationControl)this).ViewModel;
    }

    public override Type GetViewModelType()
    {
        return typeof(T);
    }

    protected internal override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The host's view model must be a T, or the cast throws. The base callback has usually
        // stored the same reference already, so OnSetViewModel is not called twice.
        ViewModel = (T)viewModel;
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected internal override async Task OnDisappeared(IViewNavigation viewHost)
    {
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
        // only dispose viewmodel if view is resuable (don't dispose viewmodels bound to views shared by other viewmodels)
        if(ViewContext == ViewContext.None)
        {
            ViewModel?.Dispose();
            // After disposal the stored view model becomes null, and OnSetViewModel receives null.
            ViewModel = default;
        }
    }

    protected sealed override void OnNavigationSetViewModel(IViewModel? value)
    {
        base.OnNavigationSetViewModel(value);
        // The cast passes null through when the view model is cleared.
        OnSetViewModel((T?)value);
    }

    protected virtual void OnSetViewModel(T? value)
    {
    }
}
