/*
 * Routes the "PluginCreator" screen request to its view model. It URL-decodes the query parameters
 * and forwards them right away when a view model exists. It also keeps them so they can be
 * replayed when the screen appears. Each lifecycle hook is passed on to the view model. Appearing
 * runs the base step first, while appeared, disappeared and disappearing call the view model
 * before the base.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

[ScreenMessage]
public class PluginCreatorMessage : ScreenChangeMessage<PluginCreatorViewModel>,
    IRoutableScreenRequest
{
    private NameValueCollection _query;

    public PluginCreatorMessage() : base(ViewContext.None) { }
    private PluginCreatorMessage(Uri uri) : base(uri) { }

    public static PluginCreatorMessage Create(Uri uri) => new(uri);

    public string RouteName { get; } = "PluginCreator";

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // A fresh collection is built on each call, so earlier parameters are replaced rather than
        // merged.
        var query = new NameValueCollection();
        foreach (var (key, value) in parameters)
        {
            query.Add(key, WebUtility.UrlDecode(value));
        }

        // Kept because ViewModel may still be null here, in which case the forwarding call below
        // skips it; OnAppearing replays this copy.
        _query = query;

        HandleQueryParameters(query);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);
        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared after one use so a later reshow does not apply the same parameters again.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(
        IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs)
                .ConfigureAwait(false);
            // If the view model sets Cancel, the base disappearing step is skipped entirely.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow,
            cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(
        NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        // The null-conditional call skips forwarding when no view model is attached yet.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
