/*
 * Carries navigation to the trait value screen under the route name NoteTakingTraitValue and
 * forwards lifecycle calls to NoteTakingTraitValueViewModel. Instances come from the parameterless
 * constructor or, for routing, from Create with a URI. Decoded query values go to the view model
 * right away if it exists, and are held in _query for one more delivery in OnAppearing.
 */
using CommunityToolkit.Diagnostics;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

namespace ELBELIA.Alta.ViewModels.NoteTaking;

[ScreenMessage]
public sealed class NoteTakingTraitValueMessage
    : ScreenChangeMessage<NoteTakingTraitValueViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query kept until the screen next appears, then set back to null.
    /// </summary>
    private NameValueCollection? _query;

    public NoteTakingTraitValueMessage()
        : base(ViewContext.None)
    {
    }

    public string RouteName { get; } = "NoteTakingTraitValue";

    private NoteTakingTraitValueMessage(Uri uri)
        : base(uri)
    {
    }

    public static NoteTakingTraitValueMessage Create(Uri uri)
    {
        // Route-based factory calling the private URI constructor.
        return new NoteTakingTraitValueMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (var keyValuePair in parameters)
        {
            // Values are URL-decoded one by one, so a value such as "x%3D1" arrives as "x=1".
            nameValueCollection.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
        }

        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query is not null)
        {
            // The stored query is delivered after the base hook, which covers the case where no
            // view model existed when parameters arrived.
            ViewModel.HandleQueryParameters(_query);
        }

        // Reset so a later reshow does not reapply stale parameters.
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model cancels, the method returns before the base disappearing logic
            // runs.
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
        // Parameters reach the view model only if it has already been created.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
