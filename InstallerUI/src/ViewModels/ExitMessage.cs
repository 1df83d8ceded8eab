using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace InstallerUI.ViewModels;

/// <summary>
/// Represents the navigation message for the Exit window.
/// </summary>
[ScreenMessage]
public class ExitMessage : ScreenChangeMessage<ExitViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Values specified in the query parameters.
    /// </summary>
    private NameValueCollection? _query;

    /// <summary>
    /// Creates a new <see cref="ExitMessage"/> instance.
    /// </summary>
    public ExitMessage(string displayMessage) : base(ViewContext.None)
    {
        // Instances built from a URI leave DisplayMessage null, since only this constructor sets
        // it.
        DisplayMessage = displayMessage;
        // Back is blocked so the user cannot return to earlier steps from the final screen.
        IsBackPrevented = true;
    }

    public string DisplayMessage { get; }

    /// <summary>
    /// Creates a new <see cref="ExitMessage"/> instance that was initialized from a query string.
    /// </summary>
    /// <param name="uri">The source request of the new instance.</param>
    private ExitMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Factory method for <see cref="ExitMessage"/> instances that are initialized from a query string.
    /// </summary>
    public static ExitMessage Create(Uri uri) => new(uri);

    /// <summary>
    /// The name of the route that this message represents.
    /// </summary>
    public string RouteName => "Exit";

    /// <see cref="IRoutableScreenRequest.ApplyQueryAttributes"/>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Values are URL-decoded before storing, so encoded characters arrive in the view model
        // already decoded.
        var query = new NameValueCollection();

        foreach (var kvp in parameters)
        {
            query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        // Held until OnAppearing, when a view model is certain to be attached; cleared there after
        // one use.
        _query = query;

        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base runs first so ViewModel is set before the query and the appearing hook are
        // forwarded.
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
        // The view model hears about appearance before the base completes it.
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
            // A Cancel set by the view model stops the base disappearing step from running.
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

        // Null-safe because this can run from ApplyQueryAttributes before any view model is
        // attached.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
