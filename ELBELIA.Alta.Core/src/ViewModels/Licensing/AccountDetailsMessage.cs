/*
 * Opens the account details screen and passes screen lifecycle events and route query parameters
 * on to its view model. Route parameters are URL-decoded, applied at once through
 * HandleQueryParameters, and also kept so they can be replayed to the view model on the next
 * OnAppearing. Appearing runs the base before the view model, and appeared runs the view model
 * before the base. When disappearing, the view model can cancel the event before the base runs.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;

namespace ELBELIA.Alta.ViewModels.Licensing;

[ScreenMessage]
public class AccountDetailsMessage : ScreenChangeMessage<AccountDetailsViewModel>, IRoutableScreenRequest
{
    public string RouteName => "AccountDetails";

    /// <summary>
    /// Direct navigation sets the request type and slide-in animation here; the Uri constructor
    /// leaves both as the base sets them.
    /// </summary>
    public AccountDetailsMessage() : base(ViewContext.None)
    {
        Type = ScreenRequestType.Screen;
        Animation = AnimationType.SlideIn;
    }

    private AccountDetailsMessage(Uri uri) : base(uri) { }
    public static AccountDetailsMessage Create(Uri uri) => new AccountDetailsMessage(uri);

    /// <summary>
    /// Holds the last decoded route parameters until the next OnAppearing replays them; null when
    /// nothing is pending.
    /// </summary>
    private NameValueCollection? _query;

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = [];

        foreach ((string key, string value) in parameters)
        {
            // Values are URL-decoded before storage, so "a%20b" or "a+b" becomes "a b"; a key
            // added twice keeps both values in the collection.
            nameValueCollection.Add(key, WebUtility.UrlDecode(value));
        }

        _query = nameValueCollection;

        // The view model may not exist yet, which is why the collection is also kept in _query.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async System.Threading.Tasks.Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Clearing after the replay keeps a later reshow from applying the same parameters again.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async System.Threading.Tasks.Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async System.Threading.Tasks.Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async System.Threading.Tasks.Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // If the view model sets Cancel, the base disappearing step is skipped and the screen
            // stays.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // Null-conditional because parameters can arrive before the view model is attached.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
