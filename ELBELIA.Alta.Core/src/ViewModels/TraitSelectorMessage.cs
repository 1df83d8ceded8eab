/*
 * Requests the trait selector screen, either with no view context, as TraitSelectionViewModel does
 * for its embedded selector, or from a route Uri. Route query values are URL-decoded, stored, and
 * handed to the view model when it appears, then cleared. Each lifecycle override forwards to the
 * view model. Appearing runs the base step first; appeared, disappeared and disappearing let the
 * view model go first, and a cancel set while disappearing stops the base step.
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

namespace ELBELIA.Alta.ViewModels;

[ScreenMessage]
public sealed class TraitSelectorMessage : ScreenChangeMessage<TraitSelectorViewModel>, IRoutableScreenRequest
{
    private NameValueCollection? _query;

    public string RouteName { get; } = "TraitSelector";

    public TraitSelectorMessage() : base(ViewContext.None)
    {
    }

    private TraitSelectorMessage(Uri uri) : base(uri)
    {
    }

    public static TraitSelectorMessage Create(Uri uri)
    {
        return new TraitSelectorMessage(uri);
    }

    /// <summary>
    /// Values are URL-decoded, so "a%20b" becomes "a b", and they are kept in _query for replay in
    /// OnAppearing.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (KeyValuePair<string, string> pair in parameters)
        {
            nameValueCollection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);

        // Query values reach the view model before its OnAppearing, and clearing _query stops a
        // reshow from applying them again.
        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel!.OnAppearing(this)
            .ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this)
            .ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this)
                .ConfigureAwait(false);
        }

        // Occurs after ViewModel OnDisappeared, showing or navigating to other pages should occur there.
        await base.OnDisappeared(viewHost)
            .ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(
        IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs
    )
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs)
                .ConfigureAwait(false);
            // A cancel from the view model skips the base step, which keeps the current screen.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        // Occurs after ViewModel OnDisappearing, let ViewModel be controller if we're proceeding with navigation.
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
            .ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // ViewModel can be null here; the copy kept in _query is then applied in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
