/*
 * Carries the request to open the firmware updating screen, and relays lifecycle events and
 * URL-decoded query parameters to FirmwareUpdatingViewModel under the route name FirmwareUpdating.
 * The request names the installer to use, the firmware source and the modules to update. The
 * source is either a firmware file path or a FirmwareVersion, chosen by which public constructor
 * is called. Both constructors route into one private constructor that also fixes the screen type
 * and sets IsBackPrevented. Query and lifecycle handling follow the same order as the setup
 * message: parameters are offered at once and again on appearing, then cleared, and the view model
 * can cancel disappearing.
 */
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices.Firmware;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[ScreenMessage]
public class FirmwareUpdatingMessage : ScreenChangeMessage<FirmwareUpdatingViewModel>, IRoutableScreenRequest
{
    private NameValueCollection? _query;

    /// <summary>
    /// Path overload: FirmwareVersion stays null, so the source can be told from which of the two
    /// properties is set.
    /// </summary>
    public FirmwareUpdatingMessage(IFirmwareInstaller firmwareInstaller, string firmwarePath, ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate)
        : this(firmwareInstaller, null, firmwarePath, modulesToUpdate)
    {
    }

    public FirmwareUpdatingMessage(IFirmwareInstaller firmwareInstaller, FirmwareVersion firmwareVersion, ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate)
        : this(firmwareInstaller, firmwareVersion, null, modulesToUpdate)
    {
    }

    public string RouteName { get; } = "FirmwareUpdating";

    /// <summary>
    /// ViewContext.None, ScreenRequestType.Screen and IsBackPrevented apply to every
    /// payload-carrying message, whichever overload built it.
    /// </summary>
    private FirmwareUpdatingMessage(IFirmwareInstaller firmwareInstaller, FirmwareVersion? firmwareVersion, string? firmwarePath, ImmutableList<FirmwareVersionDetectionResult> modulesToUpdate)
        : base(ViewContext.None)
    {
        FirmwareInstaller = firmwareInstaller;
        FirmwareVersion = firmwareVersion;
        FirmwarePath = firmwarePath;
        ModulesToUpdate = modulesToUpdate;
        Type = ScreenRequestType.Screen;
        IsBackPrevented = true;
    }

    public IFirmwareInstaller FirmwareInstaller { get; }

    public string? FirmwarePath { get; }

    public FirmwareVersion? FirmwareVersion { get; }

    public ImmutableList<FirmwareVersionDetectionResult> ModulesToUpdate { get; }

    /// <summary>
    /// A message built from a URI leaves its payload properties unset; only query parameters passed
    /// through ApplyQueryAttributes reach the view model.
    /// </summary>
    private FirmwareUpdatingMessage(Uri uri)
            : base(uri)
    {
    }

    public static FirmwareUpdatingMessage Create(Uri uri) => new(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new();
        foreach (KeyValuePair<string, string> parameter in parameters)
        {
            nameValueCollection.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
        }

        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Re-delivers parameters that arrived before the view model was attached; clearing them
        // afterwards keeps a reshow from applying them again.
        if (_query is not null)
        {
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
            // A cancel from the view model stops the base class from handling the disappearance.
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
