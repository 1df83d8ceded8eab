/*
 * Carries a request to show the SelectLicense screen with a slide-in animation, built directly or
 * from a route URI. Route query values are URL-decoded, passed to the base class and view model at
 * once, and also kept until the screen next appears. Lifecycle hooks forward to the view model. On
 * appearing and disappearing the base runs first, except that the view model can cancel
 * disappearing before the base runs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Collections.Specialized;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Licensing;

[ScreenMessage]
public class SelectLicenseMessage : ScreenChangeMessage<SelectLicenseViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query kept for the next OnAppearing, then cleared so it is applied once.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "SelectLicense";

    public SelectLicenseMessage()
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.Screen;
        Animation = AnimationType.SlideIn;
    }

    private SelectLicenseMessage(Uri uri)
        : base(uri)
    { }


    public static SelectLicenseMessage Create(Uri uri)
    {
        return new SelectLicenseMessage(uri);
    }

    /// <summary>
    /// Each value is URL-decoded, so "a%20b" becomes "a b".
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection collection = new();
        foreach (var kvp in parameters)
        {
            collection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }
        _query = collection;
        HandleQueryParameters(collection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Applied before ViewModel.OnAppearing, so the view model already has the parameters when
        // it appears.
        if (_query != null)
            ViewModel.HandleQueryParameters(_query);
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
        if (ViewModel != null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancel from the view model skips the base call, so the screen stays.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // ViewModel may still be null here; the stored _query reaches it in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
