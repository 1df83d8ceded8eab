/*
 * Opens the four-row new-map details screen, built either from the name, description, storage
 * location and account passed in or from a URI. Query parameters are URL-decoded and passed at
 * once to the base and the view model. A copy is also kept and given to the view model again when
 * the screen appears. The lifecycle hooks wrap the view model's own hooks around the base calls.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Net;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// Message for displaying <see cref="NewMapFourRowViewModel"/>
/// </summary>
[ScreenMessage]
public class NewMapFourRowMessage : NewMapDetailsSubScreenMessage<NewMapFourRowViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query held until the next OnAppearing, which replays it to the view model and then
    /// clears it, so a reshow does not apply it again.
    /// </summary>
    private NameValueCollection? _query;

    /// <inheritdoc />
    public string RouteName { get; } = "NewMapFourRow";

    /// <inheritdoc />
    public NewMapFourRowMessage(String newMapName, String newMapDescription, CreateMapStorageLocation storageLocation, UserAccount userAccount)
        : base(newMapName, newMapDescription, storageLocation, userAccount)
    {
    }

    private NewMapFourRowMessage(Uri uri)
        : base(uri)
    {
    }

    /// <summary>
    /// Create a new message and populate from the URI
    /// </summary>
    public static NewMapFourRowMessage Create(Uri uri)
    {
        return new NewMapFourRowMessage(uri);
    }

    /// <summary>
    /// Attributes from the URL query
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nvc = new NameValueCollection();
        foreach (var param in parameters)
        {
            // Only values are URL-decoded; keys are added as given.
            nvc.Add(param.Key, WebUtility.UrlDecode(param.Value));
        }

        _query = nvc;
        HandleQueryParameters(nvc);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query != null)
        {
            // Covers the case where ViewModel was still null when ApplyQueryAttributes ran and the
            // view model missed the values.
            ViewModel.HandleQueryParameters(_query);
        }
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model's OnAppeared runs before the base's, while in OnAppearing the base runs
        // first.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {

        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model sets Cancel, the base OnDisappearing is skipped. With no view
            // model, the base always runs.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <summary>
    /// Handle the query parameters
    /// </summary>
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // When ViewModel is null, only the base receives the values here.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

}
