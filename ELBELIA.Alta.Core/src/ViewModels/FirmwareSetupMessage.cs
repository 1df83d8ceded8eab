/*
 * Routes navigation to the firmware setup screen under the route name FirmwareSetup and relays
 * screen lifecycle events to its FirmwareSetupViewModel. Routing hands query parameters to
 * ApplyQueryAttributes. That method URL-decodes them, keeps them in _query and offers them to the
 * view model at once. OnAppearing offers them again once the view model is attached, then clears
 * them. On disappearing, the view model can cancel before the base class is told.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[ScreenMessage]
public class FirmwareSetupMessage : ScreenChangeMessage<FirmwareSetupViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the decoded query parameters until they are delivered; cleared after the next
    /// OnAppearing so a reshow does not apply them twice.
    /// </summary>
    private NameValueCollection? _query;

    public FirmwareSetupMessage()
        : base(MirusViewContext.Setup)
    {
    }

    private FirmwareSetupMessage(Uri uri)
        : base(uri)
    {
    }

    public string RouteName { get; } = "FirmwareSetup";

    public static FirmwareSetupMessage Create(Uri uri) => new(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new();
        foreach (KeyValuePair<string, string> parameter in parameters)
        {
            // Values arrive still encoded, so a%20b or a+b is stored as a b.
            nameValueCollection.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
        }

        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query is not null)
        {
            // Covers the case where ApplyQueryAttributes ran before a view model existed, when the
            // forwarding in HandleQueryParameters reaches nothing.
            ViewModel!.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model cancelled, the base class is never told the screen is
            // disappearing.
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
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
