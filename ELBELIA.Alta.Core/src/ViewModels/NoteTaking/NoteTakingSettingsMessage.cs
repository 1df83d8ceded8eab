/*
 * Describes navigation to the note-taking settings screen and passes each lifecycle hook on to
 * NoteTakingSettingsViewModel. It is built in code from a PlotPosition, or from a route URI
 * through Create. ApplyQueryAttributes decodes the query values and forwards them to the view
 * model if one already exists. It also keeps them in _query so they are replayed once in
 * OnAppearing. OnAppearing is the only hook that runs the base before the view model; the other
 * three call the view model first.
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
public class NoteTakingSettingsMessage
    : ScreenChangeMessage<NoteTakingSettingsViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded parameters waiting for the next OnAppearing; null when none were supplied or once
    /// they have been replayed.
    /// </summary>
    private NameValueCollection? _query;

    /// <summary>
    /// Constructor for code-side navigation with no view context; it marks the request type as
    /// Screen.
    /// </summary>
    public NoteTakingSettingsMessage(PlotPosition plotPosition)
        : base(ViewContext.None)
    {
        PlotPosition = plotPosition;
        Type = ScreenRequestType.Screen;
    }

    public string RouteName { get; } = "NoteTakingSettings";

    public PlotPosition PlotPosition { get; }

    private NoteTakingSettingsMessage(Uri uri)
        : base(uri)
    {
    }

    /// <summary>
    /// Entry point for route navigation, wrapping the private URI constructor.
    /// </summary>
    public static NoteTakingSettingsMessage Create(Uri uri)
    {
        return new NoteTakingSettingsMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (var keyValuePair in parameters)
        {
            // Each value is URL-decoded before storage, so "a%20b" or "a+b" is stored as "a b";
            // keys are kept as given.
            nameValueCollection.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
        }

        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Replays the stored query because ViewModel may have been null when ApplyQueryAttributes
        // ran. Clearing _query afterwards keeps a reshow from applying the same values again.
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A view model that sets Cancel keeps the screen open, and the base hook is then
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
        // The null-conditional call lets query handling run before any view model is attached.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
