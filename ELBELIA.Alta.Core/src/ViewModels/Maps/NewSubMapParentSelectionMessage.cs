/*
 * Opens the screen for choosing the parent map of a new sub-map and passes lifecycle events and
 * route query parameters to its view model. Built in code, it carries the user account into the
 * base message. Route parameters are URL-decoded, applied at once, and also stored for replay to
 * the view model on the next OnAppearing, then cleared. The view model runs after the base on
 * appearing and before it on appeared. On disappearing it can cancel before the base runs.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Licensing.Model;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public class NewSubMapParentSelectionMessage : NewMapSubScreenMessage<NewSubMapParentSelectionViewModel>, IRoutableScreenRequest
{
    public string RouteName => "NewSubMapParentSelection";

    public NewSubMapParentSelectionMessage(UserAccount userAccount) : base(userAccount) { }

    private NewSubMapParentSelectionMessage(Uri uri) : base(uri) { }
    public static NewSubMapParentSelectionMessage Create(Uri uri) => new NewSubMapParentSelectionMessage(uri);

    /// <summary>
    /// Pending decoded route parameters; null once replayed or when none arrived.
    /// </summary>
    private NameValueCollection? _query;

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = [];

        foreach ((string key, string value) in parameters)
        {
            // Each value is URL-decoded, e.g. "x%2Fy" becomes "x/y".
            nameValueCollection.Add(key, WebUtility.UrlDecode(value));
        }

        _query = nameValueCollection;

        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared so a reshow does not reapply stale parameters.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // A cancel from the view model skips the base step entirely.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // The view model can still be null when route parameters are applied early.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
