/*
 * Screen request for the new-map step that handles the standard plot id, carrying the new map's
 * name, optional description, storage location and optional user account to its
 * NewMapStandardPlotIdViewModel. It can also be built from a URI route through the Create factory.
 * Route query values arrive through ApplyQueryAttributes, are URL-decoded, handled at once and
 * kept in _query until the next OnAppearing, so the view model gets them even if it did not exist
 * when they arrived. Appearing runs the base before the view model; appeared, disappeared and
 * disappearing run the view model first.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public class NewMapStandardPlotIdMessage : NewMapDetailsSubScreenMessage<NewMapStandardPlotIdViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "NewMapStandardPlotId";

    /// <summary>
    /// Pending query values for the view model; set by ApplyQueryAttributes and cleared after
    /// OnAppearing applies them, so a reshow does not repeat them.
    /// </summary>
    private NameValueCollection? _query;

    #region Construct / Destruct

    public NewMapStandardPlotIdMessage(string newMapName, string? newMapDescription, CreateMapStorageLocation storageLocation, UserAccount? userAccount)
        : base(newMapName, newMapDescription, storageLocation, userAccount)
    { }

    private NewMapStandardPlotIdMessage(Uri uri)
        : base(uri)
    { }

    /// <summary>
    /// The Uri constructor is private, so creating this step from a route goes only through this
    /// factory.
    /// </summary>
    public static NewMapStandardPlotIdMessage Create(Uri uri) => new NewMapStandardPlotIdMessage(uri);

    #endregion

    #region IRoutableScreenRequest Methods

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new NameValueCollection();

        // Each value is URL-decoded while keys stay unchanged; for example "plot%2B1" becomes
        // "plot+1".
        foreach (var parameter in parameters)
            nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));

        _query = nameValueCollection;

        // ViewModel can still be null at this point, in which case only the base handles the
        // values now and the stored _query covers the view model later.
        HandleQueryParameters(nameValueCollection);
    }

    #endregion

    #region ScreenMessage Overrides

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The base OnAppearing has already run, so ViewModel is used without a null check.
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

            // A Cancel set by the view model keeps the screen open and skips the base disappearing
            // logic.
            if (cancelEventArgs.Cancel == true) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);

        if (cancelEventArgs.Cancel == true) return;
    }

    /// <summary>
    /// Message-level handling runs first, then the view model's, which is skipped while the view
    /// model is still null.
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
