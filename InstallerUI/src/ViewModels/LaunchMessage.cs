/*
 * Routes navigation to LaunchViewModel and relays the host's screen lifecycle to that view model.
 * Query parameters arrive through ApplyQueryAttributes, are URL-decoded and kept in _query, then
 * replayed to the view model on appearing and cleared. Appearing runs the base handler before the
 * view model, and appeared runs the view model first. On disappearing, the view model can cancel,
 * and then the base handler is skipped.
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

namespace InstallerUI.ViewModels;

/// <summary>
/// View message for <see cref="LaunchViewModel" />.
/// </summary>
[ScreenMessage]
public class LaunchMessage : ScreenChangeMessage<LaunchViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded parameters waiting to reach the view model; OnAppearing hands them over and resets
    /// this to null.
    /// </summary>
    private NameValueCollection _query;

    /// <summary>
    /// Initializes a new instance of the <see cref="LaunchMessage" /> class.
    /// </summary>
    public LaunchMessage()
        : base(ViewContext.None)
    {
        // Only this constructor blocks back navigation; instances built from a Uri through Create
        // leave it unset.
        IsBackPrevented = true;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LaunchMessage" /> class.
    /// </summary>
    /// <param name="uri">The <see cref="Uri" /> to navigate.</param>
    private LaunchMessage(Uri uri)
        : base(uri)
    { }

    /// <summary>
    /// Creates an instance of <see cref="LaunchMessage" />.
    /// </summary>
    /// <param name="uri">The <see cref="Uri" /> to navigate.</param>
    /// <returns><see cref="LaunchMessage" />.</returns>
    public static LaunchMessage Create(Uri uri)
    {
        // The Uri constructor is private, so this factory is the only way to build a message for a
        // Uri.
        return new LaunchMessage(uri);
    }

    /// <inheritdoc />
    public string RouteName { get; } = "Launch";

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var (key, value) in parameters)
        {
            // Each value is URL-decoded before storage, so "a%20b" is stored as "a b".
            nameValueCollection.Add(key, WebUtility.UrlDecode(value));
        }

        // Kept so the values can reach the view model on appearing, since ViewModel may still be
        // null at this point.
        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared so a later reshow does not apply the same parameters again.
        _query = null;

        // Runs after the base handler, which lets the view model see the parameters applied just
        // above.
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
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
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // A cancel set by the view model skips the base handler, so the screen stays.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
