/*
 * Routes to the InstallProgress screen and passes lifecycle events on to its
 * InstallProgressViewModel. URL-decoded query values are handed on at once and also kept in
 * _query. OnAppearing replays them to the view model before calling its own OnAppearing, which
 * covers a query that arrived before the view model was attached. Appeared events reach the view
 * model before the base. A cancel raised in the view model's OnDisappearing skips the base step.
 * The back flag is set only by the parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using ViewModel = DorneBex.Mvvm.ViewModel;

namespace InstallerUI.ViewModels;

[ScreenMessage]
public class InstallProgressMessage : ScreenChangeMessage<InstallProgressViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Set by ApplyQueryAttributes and cleared after the next OnAppearing.
    /// </summary>
    private NameValueCollection? _query;

    public InstallProgressMessage() : base(ViewContext.None)
    {
        // Not set for instances created from a URI through Create.
        IsBackPrevented = true;
    }
    private InstallProgressMessage(Uri uri) : base(uri)
    {
    }

    public string RouteName { get; } = "InstallProgress";

    public static InstallProgressMessage Create(Uri uri)
    {
        return new InstallProgressMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection queryParams = new();
        foreach ((string key, string value) in parameters)
        {
            // Values are URL-decoded, so "x%2By" becomes "x+y".
            queryParams.Add(key, WebUtility.UrlDecode(value));
        }

        _query = queryParams;
        HandleQueryParameters(queryParams);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, ViewModel.IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query != null)
        {
            // Replays the query saved while no view model was attached.
            ViewModel!.HandleQueryParameters(_query);
        }
        // Cleared so that a reshow does not apply the query again.
        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, ViewModel.IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, ViewModel.IViewModel viewModel, bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model cancels, the base disappearing handling does not run.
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
        // The null check covers a query that arrives before the view model exists; OnAppearing
        // replays it later.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
