/*
 * Lets the trait editor screen be opened by route: a URI builds the message, query parameters are
 * decoded and handed to the view model, and each lifecycle callback is forwarded to the view model
 * in a fixed order around the base call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

public partial class MapTraitEditorMessage
{
    public static MapTraitEditorMessage Create(Uri uri)
    {
        return new MapTraitEditorMessage(uri);
    }

    /// <summary>
    /// Each value is URL-decoded, e.g. "a%20b" becomes "a b"; the collection is also kept in _query
    /// because the view model may not exist yet when this runs.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var collection = new NameValueCollection();
        foreach (var item in parameters)
        {
            collection.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }

        _query = collection;
        HandleQueryParameters(collection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Replays parameters that arrived before the view model was attached, after the base call,
        // then clears them so a reshow does not apply them again.
        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <summary>
    /// The view model runs before the base call here, the reverse of OnAppearing.
    /// </summary>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <summary>
    /// The view model can veto closing; when it sets Cancel the base handler is skipped.
    /// </summary>
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    private NameValueCollection _query;

    /// <summary>
    /// Route-built messages carry no trait, so SelectedTrait stays null.
    /// </summary>
    private MapTraitEditorMessage(Uri uri) : base(uri)
    {
    }
}
