/*
 * Screen request that opens the YieldSpatialSettings view model, built from a view model, with the
 * Harvest context by default, or from a URI. Query parameters are URL-decoded, handled at once and
 * also stored until the next OnAppearing, which replays them to the view model and then clears
 * them. Appearing, appeared, disappearing and disappeared steps are forwarded to the view model. A
 * cancel during disappearing stops the base step.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ELBELIA.Alta.ViewModels;

[ScreenMessage]
public class YieldSpatialSettingsMessage : ScreenChangeMessage<YieldSpatialSettingsViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the decoded parameters for one OnAppearing; null means there is nothing to replay.
    /// </summary>
    private NameValueCollection? _query;

    public YieldSpatialSettingsMessage(YieldSpatialSettingsViewModel viewModel)
        : base(viewModel, ViewContext.None)
    {
        Type = ScreenRequestType.Screen;
    }

    public YieldSpatialSettingsMessage()
        : base(MirusViewContext.Harvest)
    {
        Type = ScreenRequestType.Screen;
    }

    public string RouteName { get; } = "YieldSpatialSettings";

    private YieldSpatialSettingsMessage(Uri uri) : base(uri)
    { }
    public static YieldSpatialSettingsMessage Create(Uri uri)
    {
        return new YieldSpatialSettingsMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection? nv = new NameValueCollection();
        foreach(KeyValuePair<string,string>values in parameters)
        {
            // UrlDecode turns "a%20b" or "a+b" into "a b" before the value is stored.
            nv.Add(values.Key,System.Net.WebUtility.UrlDecode(values.Value));
        }
        _query = nv;
        // Parameters reach the view model here if it is set and again in OnAppearing, so its
        // handler may see the same collection twice.
        HandleQueryParameters(nv);
    }
    
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel,isReshow).ConfigureAwait(false);
        // Runs after the base step and before the view model's own OnAppearing, so the view model
        // has its parameters first.
        if (_query is not null)
            ViewModel.HandleQueryParameters(_query);
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The order is the reverse of OnAppearing: the view model runs first, then the base.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    //If we're leaving then forward a message to the ViewModel that we need to call OnDisappeared
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    //If we're leaving then forward a message to the ViewModel that we need to call OnDisappearing
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model cancels, the base disappearing step is skipped.
            if (cancelEventArgs.Cancel)
                return;
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // Skipped when no view model is set.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
