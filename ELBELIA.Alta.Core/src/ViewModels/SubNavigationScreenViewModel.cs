/*
 * Gives a screen view model its own nested navigation stack, built over a view presenter that is
 * supplied from outside. AttachViewPresenter builds a ViewHost and wraps it in a navigation
 * handler that sends show, hide and preview requests through overridable hooks. OnAppeared
 * re-attaches the presenter it kept, then waits up to five seconds for a host to exist and throws
 * if none does. The back command asks every listener first and lets any of them stop the step.
 * Host events and messenger messages re-query whether back is possible, and disappearing or
 * disposing tears the host and handler down.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Messaging;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// Navigation for navigating back should be set from outside to avoid having to implement all of the interfaces.
/// use the attached and call AttachViewPresenter() in OnAppears.
/// Do not try to initialize commands from the ctor, they should be done on OnAppears
/// </summary>
public abstract class SubNavigationScreenViewModel<T> : ScreenViewModel<T>, IViewPresenterAttachable
    where T : ScreenChangeMessage
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;
    /// <summary>
    /// Created on first read of SubNavigateBackCommand; until then InvalidateBack does nothing.
    /// </summary>
    private AsyncRelayCommand? _navigateBackCommand;
    /// <summary>
    /// Veto flag: cleared before each NavigatingBackMessage broadcast and set by
    /// HandleNotifications during it.
    /// </summary>
    private bool _stopNavigatingBack;
    private ViewNavigationHandler? _viewNavigationHandler;
    private IViewPresenter? _viewPresenter;
    protected ViewHost? ViewHost { get; private set; }
    protected IViewNavigation? ViewNavigator { get; private set; }
    /// <summary>
    /// Completed by AttachViewPresenter once a host exists; OnAppeared awaits it and then replaces
    /// it, so each appearance waits for its own attach.
    /// </summary>
    private TaskCompletionSource _viewPresenterAttached = new();

    protected SubNavigationScreenViewModel(string navigationToken, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        // Null, empty and whitespace-only tokens are all rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(navigationToken);
        NavigationToken = navigationToken;
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    public System.Windows.Input.ICommand SubNavigateBackCommand
    {
        // The CanExecute callback reads ViewHost each time it is queried, so it follows whichever
        // host is currently attached.
        get { return _navigateBackCommand ??= new AsyncRelayCommand(SubNavigateBack, CanSubNavigateBack); }
    }

    protected string NavigationToken { get; }

    [LocalizableAttribute(false)]
    protected static string MakeTokenUnique(string tokenPrefix)
    {
        return ViewNavigationHandler.GetUniqueToken(tokenPrefix);
    }

    /// <summary>
    /// Keeps the presenter for later OnAppeared calls and first tears down any earlier host. With a
    /// null presenter or a null Message (from the base class), navigation stays disabled and the
    /// attach task is not completed.
    /// </summary>
    public void AttachViewPresenter(IViewPresenter viewPresenter)
    {
        _viewPresenter = viewPresenter;
        DisableNavigation();

        if (viewPresenter is null || Message is null) return;
        var viewHost = new ViewHost(_viewFactory, viewPresenter, _viewModelLocator, _loggerFactory.CreateLogger<ViewHost>());
        _viewNavigationHandler = new InterceptingViewNavigationHandler(this, NavigationToken, viewHost, _viewModelLocator, _loggerFactory);
        // Both subscriptions are removed again in DisableNavigation; each one re-queries the back
        // command.
        viewHost.ScreenChanged += WhenScreenChanges;
        viewHost.NavigateBackCommand.CanExecuteChanged += WhenNavigateBackCanExecuteChanged;
        ViewHost = viewHost;
        // Both properties refer to the same host object.
        ViewNavigator = ViewHost;
        _viewPresenterAttached.TrySetResult();
    }

    public override async Task OnAppeared(T message)
    {
        await base.OnAppeared(message);
        // Clears registrations left from an earlier appearance before registering again.
        DetachMessages();
        AttachMessages();
        // Reuses the presenter kept from an earlier call. If it is null, nothing is attached, and
        // the wait below times out unless another call attaches one within five seconds.
        AttachViewPresenter(_viewPresenter!);
        
        try
        {
            await _viewPresenterAttached.Task.WithTimeout(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException e)
        {
            throw new InvalidOperationException(
                "Expected a view presenter to be attached; Call AttachViewPresenter to provide a view presenter and ensure Message is not null", e);
        }
        
        // A fresh source so the next appearance does not see this one already completed.
        _viewPresenterAttached = new TaskCompletionSource();
    }

    public override Task OnDisappeared(T message)
    {
        // After this, the next appearance needs AttachViewPresenter to be called again with a
        // presenter.
        _viewPresenter = null;
        DisableNavigation();
        DetachMessages();
        return base.OnDisappeared(message);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Teardown of the host and messages runs only on an explicit dispose.
        if (!disposing) return;

        DisableNavigation();
        DetachMessages();
    }

    private void AttachMessages()
    {
        WeakReferenceMessenger.Default.RegisterSafe<NotificationMessage<string>>(this, HandleNotifications);
        WeakReferenceMessenger.Default.RegisterSafe<BackNavigationArgs>(this, WhenBackNavigationInvalidated);
    }

    /// <summary>
    /// With no host the answer is false. With more than one view stacked, for example two, the
    /// host's own back command decides. Otherwise it asks the current screen's view model, and
    /// gives false if there is none or it is not an IScreenViewModel.
    /// </summary>
    private bool CanSubNavigateBack()
    {
        if (ViewHost is null)
            return false;
        
        if (ViewHost?.ViewStackCount > 1)
            return ViewHost.NavigateBackCommand.CanExecute(null);

        return (ViewHost?.CurrentScreen?.GetViewModel() as IScreenViewModel)?.CanNavigateBack() == true;
    }
    
    private void DetachMessages()
    {
        WeakReferenceMessenger.Default.Unregister<NotificationMessage<string>>(this);
        WeakReferenceMessenger.Default.Unregister<BackNavigationArgs>(this);
    }

    private void DisableNavigation()
    {
        // ViewHost is captured and cleared first, so CanSubNavigateBack sees no host while
        // teardown runs.
        var viewHost = ViewHost;
        ViewHost = null;
        if (viewHost is not null)
        {
            viewHost.ScreenChanged -= WhenScreenChanges;
            viewHost.NavigateBackCommand.CanExecuteChanged -= WhenNavigateBackCanExecuteChanged;
            viewHost.TryDispose();
        }

        ViewNavigator?.TryDispose();
        _viewNavigationHandler?.Dispose();
    }

    private void HandleNotifications(object recipient, NotificationMessage<string> message)
    {
        // Other notifications are ignored; the flag stays set until the next SubNavigateBack
        // resets it.
        if (message.Notification == "StopNavigation")
            _stopNavigatingBack = true;
    }

    private void InvalidateBack()
    {
        _navigateBackCommand?.InvalidateCanExecute();
    }

    private async Task SubNavigateBack()
    {
        if (ViewHost is not null)
        {
            // Reset before broadcasting so only a veto from this round counts.
            _stopNavigatingBack = false;
            // A recipient that sends a "StopNavigation" notification while handling this message
            // cancels the back step.
            await WeakReferenceMessenger.Default.Send(new NavigatingBackMessage());

            if (_stopNavigatingBack) return;
            
            Logger.LogInformation("Navigating back from {View}", ViewHost?.CurrentScreen?.GetViewModelType()?.Name ?? "Unknown");
            // ViewHost is read again with null checks because it can be cleared during the awaits
            // above.
            await (ViewHost?.NavigateBackCommand.ExecuteAsync() ?? Task.CompletedTask);
            // The stack has changed, so whether back is still possible is re-queried.
            InvalidateBack();
        }
    }
    
    private void WhenBackNavigationInvalidated(object recipient, BackNavigationArgs message)
    {
        InvalidateBack();
    }

    private void WhenNavigateBackCanExecuteChanged(object? sender, EventArgs e)
    {
        InvalidateBack();
    }

    private void WhenScreenChanges(object? sender, EventArgs e)
    {
        InvalidateBack();
    }

    /// <summary>
    /// Override hooks run by the nested handler; setting Handled skips the default hide.
    /// </summary>
    protected virtual Task OnHideScreenRequested(ScreenRequest request, HandledEventArgs args)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Setting Handled skips the default show.
    /// </summary>
    protected virtual Task OnShowScreenRequested(ScreenRequest request, HandledEventArgs args)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Setting Cancel stops the handler from running its default hide preview.
    /// </summary>
    protected virtual Task OnPreviewHideScreenRequested(ScreenRequest request, CancelEventArgs args)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Setting Cancel stops the handler from running its default show preview.
    /// </summary>
    protected virtual Task OnPreviewShowScreenRequested(ScreenRequest request, CancelEventArgs args)
    {
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Routes each request to the owning view model's hook first, and to the default handling only
    /// when the hook neither handled nor cancelled it.
    /// </summary>
    private sealed class InterceptingViewNavigationHandler(SubNavigationScreenViewModel<T> viewModel, string token, IViewNavigation viewNavigation, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) : ViewNavigationHandler(token, viewNavigation, viewModelLocator, loggerFactory)
    {
        protected override async Task HideScreen(ScreenRequest screenRequest)
        {
            var args = new HandledEventArgs();
            await viewModel.OnHideScreenRequested(screenRequest, args);
            
            if (args.Handled) return;

            await base.HideScreen(screenRequest);
        }

        protected override async Task ShowScreen(ScreenRequest screenRequest)
        {
            var args = new HandledEventArgs();
            await viewModel.OnShowScreenRequested(screenRequest, args);
            
            if (args.Handled) return;

            await base.ShowScreen(screenRequest);
        }

        protected override async Task InterceptPreviewShow(ScreenRequest request, CancelEventArgs cancelArgs)
        {
            await viewModel.OnPreviewShowScreenRequested(request, cancelArgs);

            if (cancelArgs.Cancel) return;
            
            await base.InterceptPreviewShow(request, cancelArgs);
        }

        protected override async Task InterceptPreviewHide(ScreenRequest request, CancelEventArgs cancelArgs)
        {
            await viewModel.OnPreviewHideScreenRequested(request, cancelArgs);

            if (cancelArgs.Cancel) return;
            
            await base.InterceptPreviewHide(request, cancelArgs);
        }
    }
}
