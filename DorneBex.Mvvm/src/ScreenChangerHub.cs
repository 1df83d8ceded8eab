/*
 * Static hub that turns screen change messages into show and hide requests and broadcasts them to
 * subscribers through weak event managers, so subscribers are not kept alive by the hub. Each
 * request first goes through a preview event, and a handler that sets Handled stops the main
 * event. The Raise helpers move invocation onto the UI thread when RaiseEventsOnUIThread is on and
 * Mvvm.Current exists. Failures while showing are reported through ScreenRequestFailed rather than
 * thrown.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;

namespace DorneBex.Mvvm;

public static class ScreenChangerHub
{
    /// <summary>
    /// Hide and show events share this manager, and the two preview events share the next one;
    /// handlers are told apart by event name, so the nameof names used when invoking must match the
    /// event declarations.
    /// </summary>
    private static readonly WeakEventManager<ScreenRequestEventArgs> ScreenRequestedEventManager = new WeakEventManager<ScreenRequestEventArgs>();
    private static readonly WeakEventManager<PreviewScreenRequestEventArgs> PreviewScreenRequestedEventManager = new WeakEventManager<PreviewScreenRequestEventArgs>();
    private static readonly WeakEventManager<ScreenRequestFailedEventArgs> ScreenRequestFailedEventManager = new WeakEventManager<ScreenRequestFailedEventArgs>();

    public const string DefaultToken = "default";

    /// <summary>
    /// Defaults to true; when false, or when Mvvm.Current is null, events are raised on the calling
    /// thread.
    /// </summary>
    public static bool RaiseEventsOnUIThread { get; set; } = true;

    public static event EventHandler<ScreenRequestEventArgs> HideScreenRequested
    {
        add => ScreenRequestedEventManager.AddEventHandler(value);
        remove => ScreenRequestedEventManager.RemoveEventHandler(value);
    }

    public static event EventHandler<PreviewScreenRequestEventArgs> PreviewHideScreenRequested
    {
        add => PreviewScreenRequestedEventManager.AddEventHandler(value);
        remove => PreviewScreenRequestedEventManager.RemoveEventHandler(value);
    }

    public static event EventHandler<PreviewScreenRequestEventArgs> PreviewShowScreenRequested
    {
        add => PreviewScreenRequestedEventManager.AddEventHandler(value);
        remove => PreviewScreenRequestedEventManager.RemoveEventHandler(value);
    }

    public static event EventHandler<ScreenRequestEventArgs> ShowScreenRequested
    {
        add => ScreenRequestedEventManager.AddEventHandler(value);
        remove => ScreenRequestedEventManager.RemoveEventHandler(value);
    }

    public static event EventHandler<ScreenRequestFailedEventArgs> ScreenRequestFailed
    {
        add => ScreenRequestFailedEventManager.AddEventHandler(value);
        remove => ScreenRequestFailedEventManager.RemoveEventHandler(value);
    }

    internal static async Task SendHideScreenRequest(ScreenChangeMessage screenMessage)
    {
        // A fresh ScreenRequest wraps the message for each call, and the preview and main events
        // both see that same request.
        var request = new ScreenRequest(screenMessage);

        var args = new PreviewScreenRequestEventArgs(request);

        // The same args object is passed to the preview handlers, so a Handled flag they set is
        // visible here after the await.
        await RaisePreviewHideScreenRequested(args).ConfigureAwait(false);

        if (args.Handled)
        {
            return;
        }

        // Exceptions from either hide event propagate to the caller's task.
        await RaiseHideScreenRequest(request).ConfigureAwait(false);
    }

    internal static async Task SendShowScreenRequest(ScreenChangeMessage screenMessage)
    {
        var request = new ScreenRequest(screenMessage);

        try
        {
            var args = new PreviewScreenRequestEventArgs(request);

            await RaisePreviewShowScreenRequested(args).ConfigureAwait(false);

            if (args.Handled)
            {
                return;
            }

            await RaiseShowScreenRequest(request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Captured with ExceptionDispatchInfo so a subscriber can rethrow with the original
            // stack trace; the returned task then completes normally. The sender is null because
            // the hub is static.
            await ScreenRequestFailedEventManager.InvokeAsync(null, nameof(ScreenRequestFailed), new ScreenRequestFailedEventArgs(request, ExceptionDispatchInfo.Capture(ex)));
        }
    }

    private static async ValueTask RaiseHideScreenRequest(ScreenRequest request)
    {
        if (RaiseEventsOnUIThread && Mvvm.Current != null)
        {
            // Invocation is wrapped in a delegate handed to Mvvm.Current so the handlers run on
            // the UI thread.
            await Mvvm.Current.InvokeOnUIAsync(async () =>
            {
                await ScreenRequestedEventManager.InvokeAsync(null, nameof(HideScreenRequested), new ScreenRequestEventArgs(request)).ConfigureAwait(true);
            });
        }
        else
        {
            await ScreenRequestedEventManager.InvokeAsync(null, nameof(HideScreenRequested), new ScreenRequestEventArgs(request)).ConfigureAwait(true);
        }
    }

    private static async ValueTask RaisePreviewHideScreenRequested(PreviewScreenRequestEventArgs e)
    {
        if (RaiseEventsOnUIThread && Mvvm.Current != null)
        {
            await Mvvm.Current.InvokeOnUIAsync(async () =>
            {
                await PreviewScreenRequestedEventManager.InvokeAsync(null, nameof(PreviewHideScreenRequested), e).ConfigureAwait(true);
            });
        }
        else
        {
            await PreviewScreenRequestedEventManager.InvokeAsync(null, nameof(PreviewHideScreenRequested), e).ConfigureAwait(true);
        }
    }

    private static async ValueTask RaisePreviewShowScreenRequested(PreviewScreenRequestEventArgs e)
    {
        if (RaiseEventsOnUIThread && Mvvm.Current != null)
        {
            await Mvvm.Current.InvokeOnUIAsync(async () =>
            {
                await PreviewScreenRequestedEventManager.InvokeAsync(null, nameof(PreviewShowScreenRequested), e).ConfigureAwait(true);
            });
        }
        else
        {
            await PreviewScreenRequestedEventManager.InvokeAsync(null, nameof(PreviewShowScreenRequested), e).ConfigureAwait(true);
        }
    }

    private static async ValueTask RaiseShowScreenRequest(ScreenRequest request)
    {
        if (RaiseEventsOnUIThread && Mvvm.Current != null)
        {
            await Mvvm.Current.InvokeOnUIAsync(async () =>
            {
                await ScreenRequestedEventManager.InvokeAsync(null, nameof(ShowScreenRequested), new ScreenRequestEventArgs(request)).ConfigureAwait(true);
            });
        }
        else
        {
            await ScreenRequestedEventManager.InvokeAsync(null, nameof(ShowScreenRequested), new ScreenRequestEventArgs(request)).ConfigureAwait(true);
        }
    }
}

/// <summary>
/// Failure args for a show request, carrying the captured exception alongside the request.
/// </summary>
public class ScreenRequestFailedEventArgs : ScreenRequestEventArgs
{
    public ScreenRequestFailedEventArgs(ScreenRequest request, ExceptionDispatchInfo exceptionDispatchInfo) : base(request)
    {
        ExceptionDispatchInfo = exceptionDispatchInfo;
    }

    public ExceptionDispatchInfo ExceptionDispatchInfo { get; }
}

public class PreviewScreenRequestEventArgs : ScreenRequestEventArgs
{
    public PreviewScreenRequestEventArgs(ScreenRequest request) : base(request)
    {
    }

    /// <summary>
    /// Set by a preview handler to stop the hub from raising the matching main event.
    /// </summary>
    public bool Handled { get; set; }
}

/// <summary>
/// Base args for all hub events; holds the request built from the screen message.
/// </summary>
public class ScreenRequestEventArgs : AsyncEventArgs
{
    public ScreenRequestEventArgs(ScreenRequest request)
    {
        Request = request;
    }

    public ScreenRequest Request { get; }
}
