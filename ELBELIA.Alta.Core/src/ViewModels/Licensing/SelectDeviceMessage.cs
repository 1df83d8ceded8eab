/*
 * Represents a routable request to show the device-selection screen, created either from a license
 * assignment or from a URI. Incoming query parameters are URL-decoded and handed straight to the
 * base and to any current view model. They are also stored until the next appearing, when they are
 * replayed to the view model. The sealed lifecycle overrides forward each event to the view model,
 * after the base on appearing and before it otherwise.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Licensing;

[ScreenMessage]
public class SelectDeviceMessage : ScreenChangeMessage<SelectDeviceViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query parameters held from ApplyQueryAttributes until the next OnAppearing, which
    /// consumes and clears them.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "SelectDevice";

    public SelectDeviceMessage(
        LicenseAssignment licenseAssignment)
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.Screen;
        Animation = AnimationType.SlideIn;
        
        LicenseAssignment = licenseAssignment;
    }

    public LicenseAssignment LicenseAssignment { get; }

    private SelectDeviceMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// URI-based construction; the private constructor leaves LicenseAssignment, Type and Animation
    /// unset.
    /// </summary>
    public static SelectDeviceMessage Create(Uri uri)
    {
        return new SelectDeviceMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new NameValueCollection();

        foreach (KeyValuePair<string, string> pair in parameters)
        {
            // Values are URL-decoded and keys are kept as given, so "a%20b" becomes "a b".
            nameValueCollection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        _query = nameValueCollection;

        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation? viewHost, IViewModel? viewModel,
        bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // This replays the stored query here, because the earlier HandleQueryParameters call skips
        // the view model while it is null.
        if (_query != null)
            ViewModel.HandleQueryParameters(_query);
        // Clearing the stored query means a later reshow does not reapply stale parameters.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation? viewHost, IViewModel? viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation? viewHost, IViewModel? viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancel from the view model skips the base disappearing step, so the screen stays
            // shown.
            if (cancelEventArgs.Cancel)
                return;
        }
            
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
