/*
 * Routes to the InstallPrepare screen and passes lifecycle events on to its
 * InstallPrepareViewModel. Query values are URL-decoded, handed on at once, and kept until the
 * next OnAppearing. There they are replayed to the view model before its own OnAppearing, because
 * it may not have been attached when they arrived. On appeared, the view model runs before the
 * base. On disappearing, the view model may cancel, which skips the base step. Only the
 * parameterless constructor sets IsBackPrevented.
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
public class InstallPrepareMessage : ScreenChangeMessage<InstallPrepareViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Query waiting to be replayed; it is null once consumed.
    /// </summary>
    private NameValueCollection? _query;

    public InstallPrepareMessage() : base(ViewContext.None)
    {
        // Instances made through Create(Uri) do not set this flag.
        IsBackPrevented = true;
    }

    private InstallPrepareMessage(Uri uri) : base(uri)
    {
    }

    public string RouteName { get; } = "InstallPrepare";

    public static InstallPrepareMessage Create(Uri uri)
    {
        return new InstallPrepareMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection queryParams = new();
        foreach ((string key, string value) in parameters)
        {
            // For example, "a%20b" is stored as "a b".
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
            // Replayed here because the view model may have been null when ApplyQueryAttributes
            // ran.
            ViewModel!.HandleQueryParameters(_query);
        }
        // Cleared so that reshows do not apply the query again.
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
            // A cancel from the view model stops the base disappearing step.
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
        // Null-conditional because the query can come before the view model is attached.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
