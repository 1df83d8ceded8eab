/*
 * Carries the spatial screen through navigation. It is built either from an existing view model or
 * from a URI route. Routed query parameters are URL-decoded, held until the screen appears, and
 * then forwarded to the view model. Each lifecycle step is passed on to the view model, which can
 * cancel disappearing before the base step runs.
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

namespace ELBELIA.Alta.ViewModels.Spatial;

[ScreenMessageAttribute]
public class SpatialMessage : ScreenChangeMessage<SpatialScreenViewModel>, IRoutableScreenRequest
{
    #region Fields

    /// <summary>
    /// Decoded query kept from ApplyQueryAttributes until the next OnAppearing, which forwards it
    /// and clears it; null means nothing is pending.
    /// </summary>
    private NameValueCollection _query;

    #endregion Fields

    #region Constructors

    public SpatialMessage(SpatialScreenViewModel viewModel)
        : base(viewModel, ViewContextHub.CurrentContext)
    {
    }

    private SpatialMessage(Uri uri)
        : base(uri)
    {
    }

    #endregion Constructors

    #region Properties

    public string RouteName { get; } = "Spatial";

    #endregion Properties

    #region Methods

    public static SpatialMessage Create(Uri uri) => new(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection query = new();
        foreach (KeyValuePair<string, string> parameter in parameters)
        {
            // Values are URL-decoded here, so later consumers get plain text; for example "a%20b"
            // becomes "a b".
            query.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }

        _query = query;
        HandleQueryParameters(query);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base appearing step runs before the query reaches the view model and before the view
        // model's own OnAppearing.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // This is cleared even when it was already null, so a stored query is forwarded at most
        // once.
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model finishes its appeared step before the base one runs.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // ViewModel may be null here, in which case only the base step runs.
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
            // A cancel from the view model returns early, so the base disappearing step is
            // skipped.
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
        // The null-conditional call means that before a view model exists, only the base handler
        // sees the parameters.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    #endregion Methods
}
