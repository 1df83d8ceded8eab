/*
 * Navigation message for the identifier selection screen that carries route query parameters into
 * its view model and forwards each lifecycle stage to it. Parameters arrive through
 * ApplyQueryAttributes, are URL-decoded and stored, and are handed over at once if a view model
 * exists, then again when the screen appears. The view model runs after the base when appearing,
 * but before it when appeared, disappearing and disappeared, and it may cancel disappearing.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// Represents navigating to the <see cref="IdentifierSelectionViewModel"/>.
/// </summary>
[ScreenMessage]
public sealed class IdentifierSelectionMessage : ScreenChangeMessage<IdentifierSelectionViewModel>, IRoutableScreenRequest
{
    private NameValueCollection _query;

    public string RouteName { get; } = "IdentifierSelection";

    public IdentifierSelectionMessage() : base(ViewContext.None)
    {
    }

    private IdentifierSelectionMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Builds a message from a navigation URI through the private constructor, while the public one
    /// uses ViewContext.None.
    /// </summary>
    public static IdentifierSelectionMessage Create(Uri uri)
    {
        return new IdentifierSelectionMessage(uri);
    }

    #region IRoutableScreenRequest
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var collection = new NameValueCollection();
        foreach (var map in parameters)
        {
            // Each value is URL-decoded before storing, so "a%2Fb" becomes "a/b" and "+" becomes a
            // space.
            collection.Add(map.Key, WebUtility.UrlDecode(map.Value));
        }

        _query = collection;

        HandleQueryParameters(collection);
    }
    #endregion IRoutableScreenRequest

    #region ScreenChangeMessage
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The stored query reaches a view model that did not exist when ApplyQueryAttributes ran,
        // and clearing it keeps a later reshow from reapplying it.
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancelling view model keeps the base disappearing step from running.
            if (cancelEventArgs.Cancel) return;
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    #endregion
}
