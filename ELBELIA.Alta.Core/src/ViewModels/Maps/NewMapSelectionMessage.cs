/*
 * Screen request that opens the new-map selection screen and passes its lifecycle events to a
 * NewMapSelectionViewModel. It is built either from a user account or, through the Create factory,
 * from a URI route. Route query values arrive through ApplyQueryAttributes, are URL-decoded,
 * handled at once and also kept in _query, so a view model that did not exist yet still gets them
 * on the next OnAppearing. Appearing runs the base first and the view model second, while
 * appeared, disappeared and disappearing run the view model first.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public class NewMapSelectionMessage : NewMapSubScreenMessage<NewMapSelectionViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "NewMapSelection";

    /// <summary>
    /// Query values waiting for the view model; ApplyQueryAttributes sets it and OnAppearing clears
    /// it after one use, so a later reshow does not apply them again.
    /// </summary>
    private NameValueCollection? _query;

    #region Construct / Destruct

    public NewMapSelectionMessage(UserAccount userAccount)
        : base(userAccount)
    { }

    private NewMapSelectionMessage(Uri uri)
        : base(uri)
    { }

    /// <summary>
    /// The Uri constructor is private, so route-based creation goes only through this factory.
    /// </summary>
    public static NewMapSelectionMessage Create(Uri uri) => new NewMapSelectionMessage(uri);

    #endregion

    #region IRoutableScreenRequest Methods

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new NameValueCollection();

        // Only values are decoded, keys stay as given; for example a value "north%20field" is
        // stored as "north field".
        foreach (var parameter in parameters)
            nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));

        _query = nameValueCollection;

        // ViewModel may still be null here, in which case only the base handles the values now and
        // the stored _query reaches the view model in OnAppearing.
        HandleQueryParameters(nameValueCollection);
    }

    #endregion

    #region ScreenMessage Overrides

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The base OnAppearing has already run, so ViewModel is used here without a null check.
        if (_query != null)
            ViewModel.HandleQueryParameters(_query);

        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // This section occurs after the view model is fully constructed and before animations occur

        await ViewModel.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // A view model that sets Cancel stops the close here, and the base disappearing logic
            // is skipped.
            if (cancelEventArgs.Cancel == true) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);

        if (cancelEventArgs.Cancel == true) return;
    }

    /// <summary>
    /// Message-level handling runs before the view model's, and the view model is skipped while it
    /// is still null.
    /// </summary>
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        // Process any message request specific parameters here
        base.HandleQueryParameters(nameValueCollection);

        // Process any view model specific request parameters here
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    #endregion
}
