/*
 * Routes to the trait row header screen under the name NoteTakingTraitRowHeader and hands
 * lifecycle hooks to NoteTakingTraitRowHeaderViewModel. The public parameterless constructor is
 * what the view model's CreateScreenMessage returns, and Create builds an instance from a URI
 * instead. Query values are URL-decoded and passed straight to the view model when it exists. They
 * are also stored for a single replay when the screen appears.
 */
using CommunityToolkit.Diagnostics;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Spatial;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

namespace ELBELIA.Alta.ViewModels.NoteTaking;

[ScreenMessage]
public sealed class NoteTakingTraitRowHeaderMessage
    : ScreenChangeMessage<NoteTakingTraitRowHeaderViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Pending decoded parameters, set by ApplyQueryAttributes and cleared in OnAppearing after one
    /// replay.
    /// </summary>
    private NameValueCollection? _query;

    public NoteTakingTraitRowHeaderMessage()
        : base(ViewContext.None)
    {
    }

    public string RouteName { get; } = "NoteTakingTraitRowHeader";

    private NoteTakingTraitRowHeaderMessage(Uri uri)
        : base(uri)
    {
    }

    public static NoteTakingTraitRowHeaderMessage Create(Uri uri)
    {
        return new NoteTakingTraitRowHeaderMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (var keyValuePair in parameters)
        {
            // WebUtility.UrlDecode turns "%2F" into "/" and "+" into a space, so the view model
            // sees plain text.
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
            // ViewModel is used here without a null check, after the base hook has run, and
            // receives the parameters even if they were already forwarded once.
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model reacts first, and the base then completes the appeared step.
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
            // Cancellation from the view model stops here, so the base never starts disappearing.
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
}
