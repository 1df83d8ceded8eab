/*
 * Navigates to the devices screen under the route name "Devices" and passes each screen lifecycle
 * step on to its view model. Query parameters arrive through ApplyQueryAttributes, where they are
 * URL-decoded and handled at once. They are also kept until the next appearance, when the view
 * model receives them again before its own OnAppearing runs.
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

namespace ELBELIA.ServiceApp.ViewModel;

/// <summary>
/// Message for changing screens.
/// </summary>
[ScreenMessage]
public class DevicesMessage : ScreenChangeMessage<DevicesViewModel>, IRoutableScreenRequest
{
    public DevicesMessage()
        : base(ViewContext.None)
    {
    }

    private DevicesMessage(Uri uri)
        : base(uri)
    {
    }

    private NameValueCollection? _query;

    public static DevicesMessage Create(Uri uri)
    {
        return new(uri);
    }

    /// <summary>
    /// Passed convenient query string parameters
    /// </summary>
    /// <param name="parameters"></param>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var collection = new NameValueCollection();

        foreach (var pair in parameters)
        {
            // Decodes each value so the view model sees plain text; for example, %20 in a value
            // becomes a space.
            collection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        // The collection is kept for OnAppearing because ViewModel can be null here, and
        // HandleQueryParameters below reaches the view model only when it exists.
        this._query = collection;
        this.HandleQueryParameters(collection);
    }

    public string RouteName { get; } = "Devices";

    protected override sealed async Task OnAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (this._query is not null)
        {
            this.ViewModel!.HandleQueryParameters(this._query);
        }

        // Cleared so that a later reshow does not replay the same query to the view model.
        this._query = null;

        await this.ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected override sealed async Task OnAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
    {
        // The view model's OnAppeared runs before the base's, which is the reverse of OnAppearing,
        // where the base step runs first.
        await this.ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected override sealed async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (this.ViewModel is not null)
        {
            await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected override sealed async Task OnDisappearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (this.ViewModel is not null)
        {
            await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // If the view model vetoes leaving, the base disappearing step is skipped and the
            // cancel flag stays set for the caller.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);

        _ = cancelEventArgs.Cancel;
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        this.ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
