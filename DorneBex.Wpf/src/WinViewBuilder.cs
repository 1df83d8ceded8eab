/*
 * Creates or adopts a view, binds it to a view model and drives the screen lifecycle, starting
 * OnAppearing on a background task before the view exists and running OnAppeared after it. Both
 * public methods go through BuildAndInitializeViewLifecycle, differing only in whether the view
 * comes from the factory or is supplied. The lifecycle runs only when the view model is an
 * IScreenViewModel and a screen message exists; a message that implements IViewNavigationControl
 * then takes over both lifecycle calls. For IWinView views, OnAppeared waits for the Loaded event
 * and is reported through the returned task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf;

public sealed class WinViewBuilder
{
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    public WinViewBuilder(IViewFactory viewFactory, IViewModelLocator viewModelLocator)
    {
        _viewFactory = viewFactory;
        _viewModelLocator = viewModelLocator;
    }

    public async Task<(IView view, Task onAppeared)> BuildViewWithLifecycle<TView, TViewModel>(
        IScreenChangeMessage? message = null,
        IViewNavigation? viewNavigation = null,
        ScreenRequestType? requestType = null,
        ViewContext? viewContext = null
        ) where TView : IView, new()
    {
        // Null context and navigation fall back to ViewContext.None and the shared no-op
        // navigation; the view is created through a local function so OnAppearing can start before
        // construction.
        viewContext ??= ViewContext.None;
        viewNavigation ??= LazyNoOpNavigation.Value;
        var viewModel = _viewModelLocator.GetViewModel(typeof(TViewModel), viewContext);
        return await BuildAndInitializeViewLifecycle(viewModel, CreateView, message, viewNavigation, requestType, viewContext);

        IView CreateView() => _viewFactory.CreateView<TView>();
    }

    /// <summary>
    /// Context and navigation are passed on as given, so a null context here is not replaced by
    /// ViewContext.None as it is in BuildViewWithLifecycle.
    /// </summary>
    public Task<(IView view, Task onAppeared)> InitializeViewWithLifecycle(
        IView view,
        IViewModel viewModel,
        IScreenChangeMessage? message = null,
        IViewNavigation? viewNavigation = null,
        ScreenRequestType? requestType = null,
        ViewContext? viewContext = null
        ) => BuildAndInitializeViewLifecycle(viewModel, () => view, message, viewNavigation, requestType, viewContext);

    /// <summary>
    /// One shared no-op navigation, created on first use, stands in wherever a caller gave none.
    /// </summary>
    private static readonly Lazy<NoOpViewNavigation> LazyNoOpNavigation = new(() => new NoOpViewNavigation());

    private async Task<(IView view, Task onAppeared)> BuildAndInitializeViewLifecycle(
        IViewModel viewModel,
        Func<IView> getView,
        IScreenChangeMessage? message = null,
        IViewNavigation? viewNavigation = null,
        ScreenRequestType? requestType = null,
        ViewContext? viewContext = null
    )
    {
        // A caller's message wins; otherwise a view model implementing
        // IScreenChangeMessageDefaultProvider may supply one, and with neither the lifecycle is
        // skipped.
        message ??= (viewModel as IScreenChangeMessageDefaultProvider)?.CreateScreenMessage();
        var screenViewModel = viewModel as IScreenViewModel;

        if (screenViewModel != null && message != null)
        {
            message.ViewContext = viewContext;
            // The message keeps its own type unless a request type was passed in.
            if (requestType is not null)
                message.Type = requestType.Value;

            Task onAppearing;
            // OnAppearing is started on the thread pool before getView runs, so it overlaps view
            // construction.
            if (message is IViewNavigationControl navigationControl)
            {
                onAppearing = Task.Run(() => navigationControl.OnAppearing(viewNavigation ?? LazyNoOpNavigation.Value, viewModel, message.IsReshow));
            }
            else
            {
                onAppearing = Task.Run(() => screenViewModel.OnAppearing(message));
            }

            var view = getView();

            // Binds only when the view does not already hold this exact view model instance.
            if (!ReferenceEquals(view.ViewModel, viewModel))
                view.BindViewModel(viewModel);

            if (view is IWinView winView)
            {
                // RunContinuationsAsynchronously stops the caller's continuations on the returned
                // task from running inline inside the Try calls below.
                var deferredOnAppeared = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                void RunLifecycle()
                {
                    var runTask = Task.Run(async () =>
                    {
                        try
                        {
                            // OnAppeared starts only after OnAppearing finishes; if OnAppearing
                            // throws, OnAppeared is skipped and the returned task carries that
                            // exception.
                            await onAppearing;

                            if (message is IViewNavigationControl navigationControl)
                                await navigationControl.OnAppeared(viewNavigation, winView.ViewModel, message.IsReshow);
                            else
                                await screenViewModel.OnAppeared(message);
                        }
                        catch (OperationCanceledException)
                        {
                            deferredOnAppeared?.TrySetCanceled();
                        }
                        catch (Exception ex)
                        {
                            deferredOnAppeared?.TrySetException(ex);
                        }
                        finally
                        {
                            // Only the first Try call takes effect, so this completes the task
                            // only when no exception or cancellation was already recorded.
                            deferredOnAppeared?.TrySetResult();
                        }
                    });
                    // SafeFireAndForget from AsyncAwaitBestPractices lets the background task run
                    // without being awaited here; callers see its outcome through
                    // deferredOnAppeared.
                    runTask.SafeFireAndForget();
                }

                // IsLoaded and the Loaded event are used on the view's dispatcher thread, directly
                // when already on it and through a synchronous Invoke otherwise.
                if (winView is System.Windows.Threading.DispatcherObject dispatcher)
                {
                    if (dispatcher.Dispatcher.CheckAccess())
                    {
                        // A view that is not loaded yet waits for its Loaded event before
                        // OnAppeared runs; an already loaded view starts at once.
                        if (!winView.IsLoaded)
                        {
                            winView.Loaded += OnLoaded;
                        }
                        else
                        {
                            RunLifecycle();
                        }
                    }
                    else
                    {
                        dispatcher.Dispatcher.Invoke(() =>
                        {
                            if (!winView.IsLoaded)
                            {
                                winView.Loaded += OnLoaded;
                            }
                            else
                            {
                                RunLifecycle();
                            }
                        });
                    }
                }

                return (view, deferredOnAppeared.Task);

                // Unsubscribes before running, so the lifecycle runs at most once even if the
                // element is loaded again.
                void OnLoaded(object? sender, EventArgs e)
                {
                    if (sender is not IWinView win)
                        return;
                    win.Loaded -= OnLoaded;
                    RunLifecycle();
                }
            }

            // Other views run the lifecycle inline: OnAppearing is awaited here and the OnAppeared
            // task is returned unawaited for the caller to observe.
            await onAppearing;

            if (message is IViewNavigationControl navControl)
                return (view, navControl.OnAppeared(viewNavigation ?? LazyNoOpNavigation.Value, viewModel, message.IsReshow));

            return (view, screenViewModel.OnAppeared(message));
        }

        // Without a screen view model and message, the view is rebound even if it already holds
        // this view model, and no lifecycle method runs.
        var noMessageView = getView();
        noMessageView.BindViewModel(viewModel);
        return (noMessageView, Task.CompletedTask);
    }

    /// <summary>
    /// Null-object navigation: it reports an empty stack, allows going back, never navigates home,
    /// ignores ScreenChanged subscriptions and completes show or hide requests without doing
    /// anything.
    /// </summary>
    private sealed class NoOpViewNavigation : IViewNavigation
    {
        public ScreenChangeMessage? CurrentScreen { get; }
        public bool CanNavigateBack()
        {
            return true;
        }
        public IReadOnlyList<ScreenChangeMessage> Stack { get; } = Array.Empty<ScreenChangeMessage>();
        public Task HideView(ScreenRequest request)
        {
            return Task.CompletedTask;
        }
        public bool IsNavigatingHome { get; }
        public Task<bool> NavigateHome()
        {
            return Task.FromResult(false);
        }
        public System.Windows.Input.ICommand? NavigateBackCommand { get; }
        public event EventHandler? ScreenChanged
        {
            add {}
            remove {}
        }
        public Task ShowView(ScreenRequest request)
        {
            return Task.CompletedTask;
        }
    }
}
