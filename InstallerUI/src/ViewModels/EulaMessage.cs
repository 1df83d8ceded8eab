using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace InstallerUI.ViewModels;

/// <summary>
/// Represents the navigation message for the Eula window.
/// </summary>
[ScreenMessage]
public class EulaMessage : ScreenChangeMessage<EulaViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Values specified in the query parameters.
    /// </summary>
    private NameValueCollection? _query;

    /// <summary>
    /// Creates a new <see cref="EulaMessage"/> instance.
    /// </summary>
    public EulaMessage() : base(ViewContext.None)
    {
        // The EULA screen cannot be left by going back; the user must move forward through it.
        IsBackPrevented = true;
    }

    /// <summary>
    /// Creates a new <see cref="EulaMessage"/> instance that was initialized from a query string.
    /// </summary>
    /// <param name="uri">The source request of the new instance.</param>
    private EulaMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Factory method for <see cref="EulaMessage"/> instances that are initialized from a query string.
    /// </summary>
    public static EulaMessage Create(Uri uri) => new(uri);

    /// <summary>
    /// The name of the route that this message represents.
    /// </summary>
    public string RouteName => "Eula";

    /// <see cref="IRoutableScreenRequest.ApplyQueryAttributes"/>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Values are URL-decoded before storing, so "%20" or "+" in a value reaches the view model
        // as a space.
        var query = new NameValueCollection();

        foreach (var kvp in parameters)
        {
            query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        // Kept until OnAppearing, because the view model may not be attached when query attributes
        // are applied.
        _query = query;

        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base runs first so ViewModel is assigned before the stored query and the appearing
        // hook reach it.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared after use so a reshow does not replay the same query parameters.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base completes appearance, the reverse of
        // OnAppearing.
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
            // The view model may veto leaving the screen; when it sets Cancel the base step is
            // skipped entirely.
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

        // The null check covers calls from ApplyQueryAttributes made before a view model is
        // attached; OnAppearing passes the same values on later.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
