/*
 * Routes to the InstallFolder screen and passes the screen's lifecycle events on to its
 * InstallFolderViewModel. Routing query values are URL-decoded and handed on at once. They are
 * also held until the next OnAppearing and replayed there, because the view model may not be
 * attached yet when the query arrives. On appearing, the base runs first and then the view model.
 * On appeared, the view model runs first and then the base. On disappearing, the view model can
 * cancel, and in that case the base step does not run.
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
public class InstallFolderMessage : ScreenChangeMessage<InstallFolderViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Pending query, set by ApplyQueryAttributes and cleared by the next OnAppearing.
    /// </summary>
    private NameValueCollection? _query;

    public InstallFolderMessage() : base(ViewContext.None)
    {
    }

    /// <summary>
    /// Reached only through Create, for screens opened from a URI.
    /// </summary>
    private InstallFolderMessage(Uri uri) : base(uri)
    {
    }

    public string RouteName { get; } = "InstallFolder";

    public static InstallFolderMessage Create(Uri uri)
    {
        return new InstallFolderMessage(uri);
    }

    /// <summary>
    /// Each value is URL-decoded before it is stored, so "C%3A%5CApps" becomes "C:\Apps".
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection queryParams = new();
        foreach ((string key, string value) in parameters)
        {
            queryParams.Add(key, WebUtility.UrlDecode(value));
        }

        _query = queryParams;
        HandleQueryParameters(queryParams);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, ViewModel.IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Replays the query that was saved before the view model was available.
        if (_query != null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }
        // Cleared so that a later reshow does not apply the same query twice.
        _query = null;

        // Relies on base.OnAppearing having attached the view model.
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
            // When the view model cancels, the base disappearing step is skipped.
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
        // The null check is needed because a query can arrive before a view model is attached.
        // That case is covered by the replay in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
