using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace InstallerUI.ViewModels;

/// <summary>
/// Represents the navigation message for the InstallConfirmation window.
/// </summary>
[ScreenMessage]
public class InstallConfirmationMessage : ScreenChangeMessage<InstallConfirmationViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Values specified in the query parameters.
    /// </summary>
    private NameValueCollection? _query;

    /// <summary>
    /// Creates a new <see cref="InstallConfirmationMessage"/> instance.
    /// </summary>
    public InstallConfirmationMessage() : base(ViewContext.None)
    {
    }

    /// <summary>
    /// Creates a new <see cref="InstallConfirmationMessage"/> instance that was initialized from a query string.
    /// </summary>
    /// <param name="uri">The source request of the new instance.</param>
    private InstallConfirmationMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Factory method for <see cref="InstallConfirmationMessage"/> instances that are initialized from a query string.
    /// </summary>
    public static InstallConfirmationMessage Create(Uri uri) => new(uri);

    /// <summary>
    /// The name of the route that this message represents.
    /// </summary>
    public string RouteName => "InstallConfirmation";

    /// <see cref="IRoutableScreenRequest.ApplyQueryAttributes"/>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Values are URL-decoded before storing, so "+" and percent escapes arrive decoded.
        var query = new NameValueCollection();

        foreach (var kvp in parameters)
        {
            query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        // Stored for OnAppearing because the view model may not exist yet; cleared there so a
        // reshow does not reapply it.
        _query = query;

        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base runs first so ViewModel is assigned before it receives the query and the
        // appearing hook.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base completes appearance.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            // A Cancel set by the view model keeps the screen and skips the base disappearing
            // step.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <summary>
    /// Handle the query parameters.
    /// </summary>
    /// <param name="nameValueCollection">Parameters names and values.</param>
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        // Null-safe for calls made before a view model is attached; OnAppearing forwards the same
        // values later.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
