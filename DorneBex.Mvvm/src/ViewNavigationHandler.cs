/*
 * Listens to the static ScreenChangerHub events and turns screen show and hide requests into calls
 * on IViewNavigation, resolving a view model through the locator when a request lacks one. Each
 * handler answers only requests whose token matches its own. Previewing a show records the message
 * type in a concurrent map, so a second show of the same type is rejected while the first is in
 * progress; the entry is removed when the show finishes or a hide is previewed. Derived classes
 * can veto previews through the intercept hooks and override how screens are shown and hidden.
 */
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Mvvm
{
    public class ViewNavigationHandler : IDisposable
    {
        /// <summary>
        /// Static, so every handler shares one counter and generated tokens stay unique across
        /// instances.
        /// </summary>
        private static long _tokenCounter;
        /// <summary>
        /// At most one in-flight show per message type, holding the message whose show is in
        /// progress.
        /// </summary>
        private readonly ConcurrentDictionary<Type, ScreenChangeMessage> _processingShowScreenRequests = new();

        private readonly ILogger _logger;
        private readonly string _token;
        private readonly IViewModelLocator _viewModelLocator;
        private readonly IViewNavigation _viewNavigation;

        /// <summary>
        /// Uses the default token, so this handler takes untokenized requests.
        /// </summary>
        public ViewNavigationHandler(
            IViewNavigation viewNavigation,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory)
            : this("default", viewNavigation, viewModelLocator, loggerFactory)
        {
        }

        public ViewNavigationHandler(
            string token,
            IViewNavigation viewNavigation,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory)
        {
            if (loggerFactory is null)
                throw new ArgumentNullException(nameof(loggerFactory));

            _token = token;

            _viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
            _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _logger = loggerFactory.CreateLogger(GetType());

            // WorkingMessage.Logger is static; the first handler constructed supplies it and later
            // ones leave it alone.
            if (WorkingMessage.Logger is null)
                WorkingMessage.Logger = loggerFactory.CreateLogger<WorkingMessage>();

            // The static events keep a reference to this handler until Dispose unsubscribes, so an
            // undisposed handler keeps reacting to requests.
            ScreenChangerHub.ShowScreenRequested += WhenShowScreenRequested;
            ScreenChangerHub.HideScreenRequested += WhenHideScreenRequested;

            ScreenChangerHub.PreviewShowScreenRequested += WhenPreviewScreenChangeRequested;
            ScreenChangerHub.PreviewHideScreenRequested += WhenPreviewScreenHideRequested;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [System.ComponentModel.Localizable(false)]
        public static string GetUniqueToken(string tokenPrefix)
        {
            return $"{tokenPrefix}-{Interlocked.Increment(ref _tokenCounter)}";
        }

        /// <summary>
        /// Only unsubscribes from the hub; the processing map is left as it is.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            ScreenChangerHub.ShowScreenRequested -= WhenShowScreenRequested;
            ScreenChangerHub.HideScreenRequested -= WhenHideScreenRequested;

            ScreenChangerHub.PreviewShowScreenRequested -= WhenPreviewScreenChangeRequested;
            ScreenChangerHub.PreviewHideScreenRequested -= WhenPreviewScreenHideRequested;
        }

        /// <summary>
        /// By default the request goes to the navigation service unchanged.
        /// </summary>
        protected virtual Task HideScreen(ScreenRequest screenRequest)
        {
            return _viewNavigation.HideView(screenRequest);
        }

        protected virtual async Task ShowScreen(ScreenRequest screenRequest)
        {
            try
            {
                // A view model attached to the message wins; otherwise the locator builds one from
                // the message's type, using the None context when the message has none, and the
                // result is cast to ViewModelBase.
                if (screenRequest.ViewModel == null)
                    screenRequest.ViewModel = screenRequest.Message.GetViewModel()
                        ?? (ViewModelBase)_viewModelLocator.GetViewModel(
                        screenRequest.Message.GetViewModelType(),
                        screenRequest.Message.ViewContext ?? ViewContext.None,
                        screenRequest.Message.NewInstance);

                await _viewNavigation.ShowView(screenRequest);
            }
            finally
            {
                // Runs whether or not the show succeeded, so a failed show does not leave its type
                // blocked in the processing map.
                var requestType = screenRequest.Message.GetType();
                if (!_processingShowScreenRequests.TryRemove(requestType, out _))
                    _logger.LogWarning("Failed to find processing screen request {Request} to remove", requestType.Name);
            }
        }

        /// <summary>
        /// Hook for derived classes; setting Cancel makes the caller mark the preview handled.
        /// </summary>
        protected virtual Task InterceptPreviewShow(ScreenRequest request, System.ComponentModel.CancelEventArgs cancelArgs)
        {
            return Task.CompletedTask;
        }

        protected virtual Task InterceptPreviewHide(ScreenRequest request, System.ComponentModel.CancelEventArgs cancelArgs)
        {
            return Task.CompletedTask;
        }

        private bool DoesRequestMatchToken(ScreenRequest request)
        {
            // The "default" handler takes untokenized messages and tokenized ones with an empty
            // token; any other handler takes only exact token matches, so a "dialogs" handler
            // ignores untokenized messages.
            if (request.Message is ITokenizedScreenChangeMessage tokenMessage)
            {
                var requestToken = tokenMessage.Token;
                if (string.IsNullOrEmpty(requestToken) && _token == "default")
                    return true;

                return requestToken == _token;
            }

            return _token == "default";
        }

        private async void WhenPreviewScreenChangeRequested(
            object? sender,
            PreviewScreenRequestEventArgs e)
        {
            var requestMessageType = e.Request.Message.GetType();

            // A preview already marked handled is left alone.
            if (e.Handled)
            {
                _logger.LogDebug("Preview of screen request {Request} was handled previously", requestMessageType.Name);
                return;
            }

            if (!DoesRequestMatchToken(e.Request))
                return;

            await e.HandleAsync(async () =>
            {
                CancelEventArgs cancel = new();
                await InterceptPreviewShow(e.Request, cancel);

                if (cancel.Cancel)
                {
                    e.Handled = true;
                    return;
                }

                // A show of the same message type is already recorded; it is replaced only if it
                // has been hidden and is no longer showing, or a hide has been requested for it.
                if (_processingShowScreenRequests.Count > 0
                    && _processingShowScreenRequests.ContainsKey(requestMessageType))
                {
                    // This happens because for disappearing on the main page, it
                    // actually opens up a dialog and then switches back after Hide is complete.
                    // So this causes "processing" things to be always set.
                    if (_processingShowScreenRequests.TryGetValue(requestMessageType, out ScreenChangeMessage? currentProcessing))
                    {
                        if (currentProcessing.HasBeenHidden
                            && !currentProcessing.IsShowing)
                        {
                            _logger.LogError("Screen request {Request} is no longer showing so allowing another to be displayed", requestMessageType.Name);

                            _processingShowScreenRequests[requestMessageType] = e.Request.Message;
                            return;
                        }

                        if (currentProcessing.IsHideRequested)
                        {
                            _logger.LogError("Screen request {Request} is in the process of being hidden so another will be allowed", requestMessageType.Name);

                            _processingShowScreenRequests[requestMessageType] = e.Request.Message;
                            return;
                        }
                    }

                    // Progress messages pass without being handled or replacing the recorded
                    // entry.
                    if (e.Request.Message is DorneBex.Mvvm.ViewModel.ProgressMessage)
                    {
                        // Ignore this one because it can get out of order.
                        return;
                    }

                    // Marking the preview handled rejects the duplicate show, and the rejected
                    // message is then told it disappeared.
                    e.Handled = true;

                    _logger.LogWarning("Show of screen request {Request} is already in progress",
                    requestMessageType.Name);

                    await e.HandleAsync(async () =>
                    {
                        await e.Request.Message.OnDisappeared(_viewNavigation);
                    }).ConfigureAwait(false);
                }
                else
                {
                    // First show of this type, recorded so that later duplicates are caught.
                    _processingShowScreenRequests[requestMessageType] = e.Request.Message;
                }
            });
        }

        private async void WhenPreviewScreenHideRequested(
            object? sender,
            PreviewScreenRequestEventArgs e)
        {
            if (!DoesRequestMatchToken(e.Request))
                return;

            async ValueTask ProcessHidePreview()
            {
                CancelEventArgs cancel = new();
                await InterceptPreviewHide(e.Request, cancel);

                if (cancel.Cancel)
                {
                    e.Handled = true;
                    return;
                }

                // A hide ends the in-progress show of that message type, freeing it for the next
                // show.
                if (_processingShowScreenRequests.Count > 0)
                {
                    var requestType = e.Request.Message.GetType();
                    if (_processingShowScreenRequests.ContainsKey(requestType))
                    {
                        if (!_processingShowScreenRequests.TryRemove(requestType, out _))
                            _logger.LogWarning("Failed to find processing screen request {Request} to remove", requestType.Name);
                    }
                }
            }

            await e.HandleAsync(ProcessHidePreview);
        }

        private async void WhenHideScreenRequested(object? sender, ScreenRequestEventArgs e)
        {
            if (!DoesRequestMatchToken(e.Request))
                return;

            await e.HandleAsync(async () => await HideScreen(e.Request));
        }

        /// <summary>
        /// Async void because it is an event handler; the show work runs through the event args'
        /// HandleAsync.
        /// </summary>
        private async void WhenShowScreenRequested(object? sender, ScreenRequestEventArgs e)
        {
            if (!DoesRequestMatchToken(e.Request))
                return;

            await e.HandleAsync(async () => await ShowScreen(e.Request));
        }
    }
}
