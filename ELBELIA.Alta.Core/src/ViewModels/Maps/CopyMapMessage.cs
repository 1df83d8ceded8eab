/*
 * Carries a copy-map screen request, built either from a map project identifier, map info and user
 * account or from a URI, and routable under the name "CopyMap". Query parameters arrive through
 * ApplyQueryAttributes, are URL-decoded, applied at once and also kept until the next OnAppearing,
 * which hands them to the view model after the base handler runs. Appeared and disappeared events
 * reach the view model before the base handlers, appearing ones after. A view model that cancels
 * disappearing keeps the base handler from running.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.System;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using DorneBex.Licensing.Model;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public class CopyMapMessage : NewMapCopySubScreenMessage<CopyMapViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded parameters from the last ApplyQueryAttributes call, held until the next OnAppearing
    /// passes them to the view model.
    /// </summary>
    private NameValueCollection _query;

    public string RouteName { get; } = "CopyMap";

    public CopyMapMessage([DisallowNull] MapProjectIdentifier mapProjectIdentifier, MapInfo mapInfo, UserAccount userAccount)
        : base(mapProjectIdentifier, mapInfo, userAccount)
    {
    }

    private CopyMapMessage(System.Uri uri)
        : base(uri)
    {
    }

    public static CopyMapMessage Create(System.Uri uri)
    {
        return new CopyMapMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nvc = new NameValueCollection();
        foreach (var parameter in parameters)
        {
            // Keys are kept as given and values are URL-decoded, so "a%20b" or "a+b" becomes "a
            // b".
            nvc.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }
        _query = nvc;
        // Applied here as well because ViewModel may already exist; the stored copy covers the
        // case where it does not yet.
        HandleQueryParameters(nvc);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared so that a later reshow does not reapply the same parameters.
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
            // When the view model sets Cancel, the base handler is skipped and the screen stays.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // ViewModel can still be null before the screen has appeared, and the null-conditional
        // skips it then.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

}
